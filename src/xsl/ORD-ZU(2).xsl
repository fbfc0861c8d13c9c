<?xml version="1.0" encoding="UTF-8"?>
<!-- Załącznik ORD-ZU (uzasadnienie przyczyn korekty) z przyczyną podaną w parametrze przyczyna. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
	xmlns="http://crd.gov.pl/wzor/ORD-ZU(2)/">
	<xsl:output method="xml" encoding="UTF-8"/>
	<xsl:param name="przyczyna"/>
	<xsl:template match="/">
		<Zalacznik_ORD-ZU>
			<Naglowek>
				<KodFormularza kodSystemowy="ORD-ZU (2)" wersjaSchemy="1-0E">ORD-ZU</KodFormularza>
				<WariantFormularza>2</WariantFormularza>
			</Naglowek>
			<PozycjeSzczegolowe>
				<P_13><xsl:value-of select="$przyczyna"/></P_13>
			</PozycjeSzczegolowe>
		</Zalacznik_ORD-ZU>
	</xsl:template>
</xsl:stylesheet>
