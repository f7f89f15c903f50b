<?xml version="1.0" encoding="utf-8"?>
<!-- Shows a FlowTracer test flow as it is held: nested steps with their result and times,
     messages with their level, and snapshots as images. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" encoding="utf-8" />

  <xsl:template match="/TestFlow">
    <html>
      <head>
        <title>Test flow</title>
        <style>
          .Step { margin: 0.3em 0 0.3em 1.5em; padding-left: 0.5em; border-left: 2px solid #aaa; }
          .time { color: #888; margin-right: 0.5em; }
          .Pass { color: green; }
          .Fail, .FATAL, .ERROR { color: red; }
          .Warning, .WARN { color: darkorange; }
          img { max-width: 40em; border: 1px solid #ccc; }
        </style>
      </head>
      <body>
        <xsl:apply-templates select="Step|Message|Snapshot" />
      </body>
    </html>
  </xsl:template>

  <xsl:template match="Step">
    <div class="Step">
      <div>
        <span class="time"><xsl:value-of select="@timeString" /> - <xsl:value-of select="@endtimeString" /></span>
        <b><xsl:value-of select="@text" /></b>
        <xsl:text> </xsl:text>
        <span class="{@stepResult}"><xsl:value-of select="@stepResult" /></span>
      </div>
      <xsl:apply-templates select="Step|Message|Snapshot" />
    </div>
  </xsl:template>

  <xsl:template match="Message">
    <div class="{@traceLevel}">
      <span class="time"><xsl:value-of select="@timeString" /></span>
      <xsl:value-of select="@traceLevel" />: <xsl:value-of select="@text" />
    </div>
  </xsl:template>

  <xsl:template match="Snapshot">
    <div>
      <span class="time"><xsl:value-of select="@timeString" /></span>
      <img src="{@fileName}" alt="{@fileName}" />
    </div>
  </xsl:template>
</xsl:stylesheet>
