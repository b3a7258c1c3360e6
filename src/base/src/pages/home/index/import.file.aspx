<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="import.file.aspx.cs" Inherits="home_import_file" %>
<!DOCTYPE html>
<html>
<head>
    <title>Import</title>
</head>
<body>
    <form id="modelImport" runat="server">
        <p><asp:Button ID="TemplateDL" runat="server" Text="Download template" /></p>
        <p>
            <asp:FileUpload ID="FileUploadControl" runat="server" />
            <asp:Button ID="UploadButton" runat="server" Text="Upload" OnClick="UploadButton_Click" />
        </p>
        <div id="Status" runat="server" style="background-color: #404040; color: white; padding: 8px;">
            <asp:Label ID="StatusLabel" runat="server" />
        </div>
    </form>
</body>
</html>
