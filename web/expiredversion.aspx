<%@ Page Language="C#" Inherits="ExpiredVersion" %>
<!DOCTYPE html>
<html>
<head runat="server"><meta charset="utf-8" /><title>Ad Hoc Transfer Module</title></head>
<body>
  <form id="form1" runat="server">
    <p><asp:Label ID="lblTechError" runat="server" /></p>
  </form>
</body>
</html>
