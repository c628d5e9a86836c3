<?xml version="1.0" encoding="UTF-8"?>
<!-- Beratı (edefter:berat, envanter:berat) bir HTML tablosu olarak gösterir. -->
<xsl:stylesheet version="1.0"
    xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
    xmlns:xbrli="http://www.xbrl.org/2003/instance"
    xmlns:gl-cor="http://www.xbrl.org/int/gl/cor/2006-10-25"
    xmlns:gl-bus="http://www.xbrl.org/int/gl/bus/2006-10-25"
    xmlns:ds="http://www.w3.org/2000/09/xmldsig#"
    exclude-result-prefixes="xbrli gl-cor gl-bus ds">
  <xsl:output method="html" encoding="UTF-8" indent="yes"/>

  <xsl:template match="/">
    <xsl:variable name="k" select="//gl-cor:accountingEntries"/>
    <html>
      <head><title>Berat - <xsl:value-of select="$k/gl-cor:documentInfo/gl-cor:uniqueID"/></title></head>
      <body>
        <h2>Berat</h2>
        <table border="1" cellspacing="0" cellpadding="3">
          <tr><th align="left">Dosya</th><td><xsl:value-of select="$k/gl-cor:documentInfo/gl-cor:uniqueID"/></td></tr>
          <tr><th align="left">Unvan</th><td><xsl:value-of select="$k/gl-cor:entityInformation/gl-bus:organizationIdentifiers/gl-bus:organizationDescription"/></td></tr>
          <tr><th align="left">VKN/TCKN</th><td><xsl:value-of select="$k/gl-cor:entityInformation/gl-bus:organizationIdentifiers/gl-bus:organizationIdentifier"/></td></tr>
          <tr><th align="left">Dönem</th><td><xsl:value-of select="$k/gl-cor:documentInfo/gl-cor:periodCoveredStart"/> / <xsl:value-of select="$k/gl-cor:documentInfo/gl-cor:periodCoveredEnd"/></td></tr>
          <tr><th align="left">Oluşturma Tarihi</th><td><xsl:value-of select="$k/gl-cor:documentInfo/gl-cor:creationDate"/></td></tr>
          <tr><th align="left">Defter Boyutu (MB)</th><td><xsl:value-of select="$k/gl-bus:measurableQuantity"/></td></tr>
          <tr><th align="left">Fiş Sayısı</th><td><xsl:value-of select="$k/gl-cor:entryNumberCounter"/></td></tr>
          <tr><th align="left">Defterin İmza Değeri</th><td style="word-break:break-all"><xsl:value-of select="/*/ds:SignatureValue"/></td></tr>
        </table>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
