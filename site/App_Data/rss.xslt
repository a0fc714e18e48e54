<?xml version="1.0" encoding="utf-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="xml" />
  <xsl:template match="/weblogs">
    <rss version="2.0">
      <channel>
        <xsl:copy-of select="channel/title | channel/link | channel/description | channel/pubDate | channel/lastBuildDate" />
        <xsl:for-each select="channel/item">
          <item>
            <title><xsl:value-of select="title" /></title>
            <guid isPermaLink="false"><xsl:value-of select="guid" /></guid>
            <pubDate><xsl:value-of select="pubDate" /></pubDate>
            <description><xsl:value-of select="body" /></description>
          </item>
        </xsl:for-each>
      </channel>
    </rss>
  </xsl:template>
</xsl:stylesheet>
