<%@ Page Language="C#" AutoEventWireup="false" Inherits="SessionTest.Default" %>
<!DOCTYPE html>
<html>
<head><title>Session Test</title></head>
<body>
  <form id="form1" runat="server">
    <p><asp:Label id="SessionID" runat="server" /></p>
    <p><asp:Label id="ServerName" runat="server" /></p>
    <p><asp:Label id="AppDomain" runat="server" /></p>
    <p><asp:Label id="Expirations" runat="server" /></p>
    <p><asp:Label id="Status" runat="server" /></p>
    <input type="hidden" runat="server" id="SessionSize" value="10" />
    <asp:Button id="btnCreate" runat="server" Text="Create" />
    <asp:Button id="btnValidate" runat="server" Text="Validate" />
    <asp:Button id="btnTerminate" runat="server" Text="Terminate" />
  </form>
</body>
</html>
