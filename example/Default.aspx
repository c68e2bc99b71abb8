<%@ Page Language="C#" %>
<%@ Register Assembly="WikiWebpart" Namespace="WikiWebpart" TagPrefix="wiki" %>
<!DOCTYPE html>
<html>
<head><title>Wiki</title></head>
<body>
<%= Microsoft.SharePoint.SPContext.Current.ListItem["WikiField"] %>
<form runat="server">
<wiki:WikiWebpart ID="Upload" runat="server" />
</form>
</body>
</html>
