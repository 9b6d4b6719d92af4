<?xml version="1.0" encoding="utf-8"?>
<!-- Turns the instrument's printed fields (<Fields><Field Name=".." Value=".."/></Fields>) into the
     method data that the acquisition program keeps for this driver. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="xml" indent="yes" encoding="us-ascii"/>
  <xsl:template match="/Fields">
    <AcqMethod>
      <xsl:for-each select="Field">
        <Parameter name="{@Name}" value="{@Value}"/>
      </xsl:for-each>
    </AcqMethod>
  </xsl:template>
</xsl:stylesheet>
