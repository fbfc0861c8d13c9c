<?xml version="1.0" encoding="UTF-8"?>
<!-- E-deklaracja -> dane autoryzujące (podp:DaneAutoryzujace) podatnika z Podmiot1/OsobaFizyczna
     i kwotą przychodu podaną w parametrze kwota. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
	xmlns:podp="http://e-deklaracje.mf.gov.pl/Repozytorium/Definicje/Podpis/">
	<xsl:output method="xml" encoding="UTF-8"/>
	<xsl:param name="kwota"/>
	<xsl:template match="/">
		<xsl:variable name="osoba" select="*/*[local-name()='Podmiot1']/*[local-name()='OsobaFizyczna']"/>
		<podp:DaneAutoryzujace>
			<xsl:choose>
				<xsl:when test="string($osoba/*[local-name()='PESEL'])">
					<podp:PESEL><xsl:value-of select="$osoba/*[local-name()='PESEL']"/></podp:PESEL>
				</xsl:when>
				<xsl:otherwise>
					<podp:NIP><xsl:value-of select="$osoba/*[local-name()='NIP']"/></podp:NIP>
				</xsl:otherwise>
			</xsl:choose>
			<podp:ImiePierwsze><xsl:value-of select="$osoba/*[local-name()='ImiePierwsze']"/></podp:ImiePierwsze>
			<podp:Nazwisko><xsl:value-of select="$osoba/*[local-name()='Nazwisko']"/></podp:Nazwisko>
			<podp:DataUrodzenia><xsl:value-of select="$osoba/*[local-name()='DataUrodzenia']"/></podp:DataUrodzenia>
			<podp:Kwota><xsl:value-of select="$kwota"/></podp:Kwota>
		</podp:DaneAutoryzujace>
	</xsl:template>
</xsl:stylesheet>
