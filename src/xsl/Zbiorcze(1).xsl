<?xml version="1.0" encoding="UTF-8"?>
<!-- Dane zbiorcze (MERGED_DATA z rozliczeniami) -> jeden dokument zbiorczy z danymi deklaracji
     każdego z połączonych rozliczeń. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
	<xsl:output method="xml" encoding="UTF-8"/>
	<xsl:template match="/MERGED_DATA">
		<DokumentZbiorczy>
			<Naglowek>
				<KodFormularza wersja="1">ZBIORCZE</KodFormularza>
				<LiczbaDokumentow><xsl:value-of select="count(rozl)"/></LiczbaDokumentow>
			</Naglowek>
			<xsl:for-each select="rozl">
				<Dokument nazwa="{@name}">
					<xsl:copy-of select="rozldecldata/decldata[var[@name='formularz']]"/>
				</Dokument>
			</xsl:for-each>
		</DokumentZbiorczy>
	</xsl:template>
</xsl:stylesheet>
