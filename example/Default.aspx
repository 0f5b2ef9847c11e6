<%@ Page Language="C#" Inherits="Dralenia.Accelerator.Example.DefaultPage" %>
<!DOCTYPE html>
<html>
<head><title>Server-side view state</title></head>
<body>
    <form id="Form" runat="server">
        <asp:TextBox ID="Note" runat="server" />
        <asp:Button ID="Add" runat="server" Text="Add" OnClick="Add_Click" />
        <p>Notes: <asp:Label ID="Notes" runat="server" /></p>
    </form>
</body>
</html>
