<%@ Page Language="C#" %>
<%@ Register Assembly="DilbertWebpart" Namespace="DilbertWebpart" TagPrefix="ae" %>
<%@ Import Namespace="System.Reflection" %>
<%@ Import Namespace="DilbertWebpart" %>
<script runat="server">
    // Stands in for SharePoint's tool pane: the query string sets the web part's own properties.
    void Page_Load(object sender, EventArgs e)
    {
        foreach (string key in Request.QueryString.AllKeys)
        {
            PropertyInfo property = key == null ? null : typeof(DailyDilbert).GetProperty(key, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            if (property != null)
                property.SetValue(dilbert, Convert.ChangeType(Request.QueryString[key], property.PropertyType), null);
        }
    }

    // Stands in for the zone: writes a part's contents (Mono's WebPart.Direction throws, so no RenderControl).
    void Show(WebControl part)
    {
        typeof(WebControl).GetMethod("RenderContents", BindingFlags.Instance | BindingFlags.NonPublic)
            .Invoke(part, new object[] { new HtmlTextWriter(Response.Output) });
    }
</script>
<html>
<head><title>Daily Dilbert</title></head>
<body>
<ae:DailyDilbert ID="dilbert" runat="server" Visible="false" />
<%
    Show(dilbert);
    if (Request.QueryString["ToolPaneView"] == "2")
        foreach (WebControl part in dilbert.CreateEditorParts())
            Show(part);
%>
</body>
</html>
