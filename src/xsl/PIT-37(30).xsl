<?xml version="1.0" encoding="UTF-8"?>
<!-- Dane rozliczenia (rozl) -> e-deklaracja PIT-37 wariant 30: nagłówek, podatnik, kilka pozycji. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
	xmlns="http://crd.gov.pl/wzor/PIT-37(30)/"
	xmlns:etd="http://crd.gov.pl/xml/schematy/dziedzinowe/mf/2022/09/13/eD/DefinicjeTypy/">
	<xsl:output method="xml" encoding="UTF-8"/>
	<xsl:template match="/">
		<xsl:apply-templates select="rozl/rozldecldata/decldata[var[@name='arkusz_xsl']='PIT-37(30)'][1]"/>
	</xsl:template>
	<xsl:template match="decldata">
		<Deklaracja>
			<Naglowek>
				<KodFormularza kodSystemowy="PIT-37 (30)" kodPodatku="PIT" rodzajZobowiazania="Z" wersjaSchemy="1-0E">PIT-37</KodFormularza>
				<WariantFormularza>30</WariantFormularza>
				<CelZlozenia poz="P_6"><xsl:value-of select="var[@name='fCel_zlozenia']"/></CelZlozenia>
				<Rok><xsl:value-of select="var[@name='fRok']"/></Rok>
				<KodUrzedu><xsl:value-of select="var[@name='fKodUrzedu']"/></KodUrzedu>
			</Naglowek>
			<Podmiot1 rola="Podatnik">
				<etd:OsobaFizyczna>
					<xsl:if test="string(var[@name='fPodatnik_NIP'])">
						<etd:NIP><xsl:value-of select="var[@name='fPodatnik_NIP']"/></etd:NIP>
					</xsl:if>
					<xsl:if test="string(var[@name='fPodatnik_PESEL'])">
						<etd:PESEL><xsl:value-of select="var[@name='fPodatnik_PESEL']"/></etd:PESEL>
					</xsl:if>
					<etd:ImiePierwsze><xsl:value-of select="var[@name='fPodatnik_Imie']"/></etd:ImiePierwsze>
					<etd:Nazwisko><xsl:value-of select="var[@name='fPodatnik_Nazwisko']"/></etd:Nazwisko>
					<etd:DataUrodzenia><xsl:value-of select="var[@name='fPodatnik_DataUrodzenia']"/></etd:DataUrodzenia>
				</etd:OsobaFizyczna>
			</Podmiot1>
			<PozycjeSzczegolowe>
				<P_21><xsl:value-of select="var[@name='fPrzychod']"/></P_21>
				<P_22><xsl:value-of select="var[@name='fKoszty']"/></P_22>
				<P_23><xsl:value-of select="var[@name='fDochod']"/></P_23>
				<P_24><xsl:value-of select="var[@name='fPodatek']"/></P_24>
			</PozycjeSzczegolowe>
			<Pouczenia>1</Pouczenia>
		</Deklaracja>
	</xsl:template>
</xsl:stylesheet>
