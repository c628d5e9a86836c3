<?xml version="1.0" encoding="UTF-8"?>
<!-- Defter raporunu (edefter:defterraporu) ayın defter dosyalarının HTML tablosu olarak gösterir. -->
<xsl:stylesheet version="1.0"
    xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
    xmlns:xbrli="http://www.xbrl.org/2003/instance"
    xmlns:gl-cor="http://www.xbrl.org/int/gl/cor/2006-10-25"
    xmlns:gl-bus="http://www.xbrl.org/int/gl/bus/2006-10-25"
    exclude-result-prefixes="xbrli gl-cor gl-bus">
  <xsl:output method="html" encoding="UTF-8" indent="yes"/>

  <xsl:template match="/">
    <xsl:variable name="k" select="//gl-cor:accountingEntries"/>
    <html>
      <head><title>Defter Raporu - <xsl:value-of select="$k/gl-cor:documentInfo/gl-cor:uniqueID"/></title></head>
      <body>
        <h2>Defter Raporu</h2>
        <p>
          <xsl:value-of select="$k/gl-cor:entityInformation/gl-bus:organizationIdentifiers/gl-bus:organizationDescription"/>
          (<xsl:value-of select="$k/gl-cor:entityInformation/gl-bus:organizationIdentifiers/gl-bus:organizationIdentifier"/>) -
          <xsl:value-of select="$k/gl-cor:documentInfo/gl-cor:periodCoveredStart"/> / <xsl:value-of select="$k/gl-cor:documentInfo/gl-cor:periodCoveredEnd"/>
        </p>
        <table border="1" cellspacing="0" cellpadding="3">
          <tr><th>Sıra</th><th>Defter Dosyası</th></tr>
          <xsl:for-each select="$k/gl-cor:entryHeader">
            <tr>
              <td><xsl:value-of select="position()"/></td>
              <td><xsl:value-of select="gl-cor:entryComment"/></td>
            </tr>
          </xsl:for-each>
        </table>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
