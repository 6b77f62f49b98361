<?xml version="1.0" encoding="UTF-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:g="http://xsd.belmevel.com/GarviRio" exclude-result-prefixes="g">
  <xsl:output method="html" />
  <xsl:template match="/*">
    <html>
      <body>
        <p>Message: <xsl:value-of select="g:Message" /></p>
        <p>IsError: <xsl:value-of select="g:IsError" /></p>
        <ul>
          <xsl:for-each select="g:ListOutput/*">
            <li><xsl:value-of select="." /></li>
          </xsl:for-each>
        </ul>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
