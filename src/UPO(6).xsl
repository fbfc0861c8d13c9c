<?xml version="1.0" encoding="UTF-8"?>
<!-- UPO (urzędowe poświadczenie odbioru) -> strona HTML do podglądu i wydruku. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
	xmlns:xades="http://uri.etsi.org/01903/v1.3.2#">
	<xsl:output method="html" encoding="UTF-8"/>
	<xsl:template match="/">
		<html>
			<head><title>Urzędowe Poświadczenie Odbioru</title></head>
			<body>
				<h2>Urzędowe Poświadczenie Odbioru dokumentu elektronicznego</h2>
				<table border="1" cellpadding="4">
					<xsl:for-each select="*/*[not(*)]">
						<tr><td><xsl:value-of select="local-name()"/></td><td><xsl:value-of select="."/></td></tr>
					</xsl:for-each>
					<tr><td>Data wystawienia</td><td><xsl:value-of select="//xades:SigningTime"/></td></tr>
				</table>
			</body>
		</html>
	</xsl:template>
</xsl:stylesheet>
