<?xml version="1.0" encoding="UTF-8"?>
<!-- Yevmiye defterini (edefter:defter) satır satır HTML tablosu olarak gösterir. -->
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
      <head><title>Yevmiye Defteri - <xsl:value-of select="$k/gl-cor:documentInfo/gl-cor:uniqueID"/></title></head>
      <body>
        <h2>Yevmiye Defteri</h2>
        <p>
          <xsl:value-of select="$k/gl-cor:entityInformation/gl-bus:organizationIdentifiers/gl-bus:organizationDescription"/>
          (<xsl:value-of select="$k/gl-cor:entityInformation/gl-bus:organizationIdentifiers/gl-bus:organizationIdentifier"/>) -
          <xsl:value-of select="$k/gl-cor:documentInfo/gl-cor:periodCoveredStart"/> / <xsl:value-of select="$k/gl-cor:documentInfo/gl-cor:periodCoveredEnd"/>
        </p>
        <table border="1" cellspacing="0" cellpadding="3">
          <tr>
            <th>Fiş No</th><th>Fiş Tarihi</th><th>Satır</th><th>Hesap Kodu</th><th>Hesap Adı</th>
            <th>Borç</th><th>Alacak</th><th>Belge Türü</th><th>Belge No</th><th>Belge Tarihi</th>
          </tr>
          <xsl:for-each select="$k/gl-cor:entryHeader/gl-cor:entryDetail">
            <tr>
              <td><xsl:value-of select="../gl-cor:entryNumber"/></td>
              <td><xsl:value-of select="../gl-cor:enteredDate"/></td>
              <td><xsl:value-of select="gl-cor:lineNumber"/></td>
              <td><xsl:value-of select="gl-cor:account/gl-cor:accountMainID"/></td>
              <td><xsl:value-of select="gl-cor:account/gl-cor:accountMainDescription"/></td>
              <td align="right"><xsl:if test="gl-cor:debitCreditCode = 'D'"><xsl:value-of select="gl-cor:amount"/></xsl:if></td>
              <td align="right"><xsl:if test="gl-cor:debitCreditCode = 'C'"><xsl:value-of select="gl-cor:amount"/></xsl:if></td>
              <td><xsl:value-of select="gl-cor:documentType"/></td>
              <td><xsl:value-of select="gl-cor:documentNumber"/></td>
              <td><xsl:value-of select="gl-cor:documentDate"/></td>
            </tr>
          </xsl:for-each>
        </table>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
