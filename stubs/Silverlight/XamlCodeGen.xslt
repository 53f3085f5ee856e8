<?xml version="1.0" encoding="utf-8"?>
<!-- Stand-in for Silverlight's XAML build step, which can't be had here: turns a page's XAML into a
     partial class with a field per x:Name and an InitializeComponent() that loads the XAML. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
                xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml">
  <xsl:output method="text" encoding="utf-8"/>
  <xsl:param name="path"/>
  <xsl:param name="assembly"/>

  <xsl:template match="/*">
    <xsl:variable name="class">
      <xsl:call-template name="after-last-dot"><xsl:with-param name="text" select="@x:Class"/></xsl:call-template>
    </xsl:variable>
    <xsl:text>// &lt;auto-generated/&gt; by the XAML build step of the Silverlight stand-in (stubs/Silverlight).
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace </xsl:text>
    <xsl:value-of select="substring(@x:Class, 1, string-length(@x:Class) - string-length($class) - 1)"/>
    <xsl:text>
{
    public partial class </xsl:text><xsl:value-of select="$class"/><xsl:text>
    {
</xsl:text>
    <xsl:for-each select="//*[@x:Name]">
      <xsl:text>        internal </xsl:text><xsl:call-template name="type"/><xsl:value-of select="concat(' ', @x:Name)"/><xsl:text>;
</xsl:text>
    </xsl:for-each>
    <xsl:text>        private bool _contentLoaded;

        public void InitializeComponent()
        {
            if (_contentLoaded)
            {
                return;
            }
            _contentLoaded = true;
            System.Windows.Application.LoadComponent(this, new System.Uri("/</xsl:text>
    <xsl:value-of select="$assembly"/><xsl:text>;component/</xsl:text><xsl:value-of select="$path"/>
    <xsl:text>", System.UriKind.Relative));
</xsl:text>
    <xsl:for-each select="//*[@x:Name]">
      <xsl:text>            this.</xsl:text><xsl:value-of select="@x:Name"/><xsl:text> = ((</xsl:text>
      <xsl:call-template name="type"/><xsl:text>)(this.FindName("</xsl:text><xsl:value-of select="@x:Name"/><xsl:text>")));
</xsl:text>
    </xsl:for-each>
    <xsl:text>        }
    }
}
</xsl:text>
  </xsl:template>

  <xsl:template name="type">
    <xsl:choose>
      <xsl:when test="starts-with(namespace-uri(), 'clr-namespace:')">
        <xsl:text>global::</xsl:text>
        <xsl:value-of select="substring-before(concat(substring-after(namespace-uri(), 'clr-namespace:'), ';'), ';')"/>
        <xsl:text>.</xsl:text>
      </xsl:when>
    </xsl:choose>
    <xsl:value-of select="local-name()"/>
  </xsl:template>

  <xsl:template name="after-last-dot">
    <xsl:param name="text"/>
    <xsl:choose>
      <xsl:when test="contains($text, '.')">
        <xsl:call-template name="after-last-dot"><xsl:with-param name="text" select="substring-after($text, '.')"/></xsl:call-template>
      </xsl:when>
      <xsl:otherwise><xsl:value-of select="$text"/></xsl:otherwise>
    </xsl:choose>
  </xsl:template>
</xsl:stylesheet>
