<%@ Page Language="C#" AutoEventWireup="true" CodeFile="Landing.aspx.cs" Inherits="Landing" %>
<!DOCTYPE html>
<html xmlns="http://www.w3.org/1999/xhtml">
<head runat="server">
    <title>Social Image-anator</title>
    <link rel="stylesheet" href="css/social-image-anator.css" media="all" />
</head>
<body>
    <form id="UploadForm" runat="server">
        <p>
            <asp:RadioButton ID="FileOrUrlFile" GroupName="FileOrUrl" Text="File" Checked="true" runat="server" />
            <asp:FileUpload ID="SelectFileToUpload" runat="server" />
        </p>
        <p>
            <asp:RadioButton ID="FileOrUrlUrl" GroupName="FileOrUrl" Text="URL" runat="server" />
            <asp:TextBox ID="UrlToProcess" runat="server" />
        </p>
        <p><asp:CheckBox ID="CreateGrayscale" Text="Also create grayscale versions" runat="server" /></p>
        <p><asp:TextBox ID="Comments" TextMode="MultiLine" runat="server" /></p>
        <p><asp:Button ID="UploadSelectedFile" Text="Upload" OnClick="UploadSelectedFile_Click" runat="server" /></p>
        <asp:Label ID="Status" runat="server" />
    </form>
</body>
</html>
