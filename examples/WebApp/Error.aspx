<%@ Page Language="C#" %>
<script runat="server">
    protected void Page_Load(object sender, EventArgs e)
    {
        throw new NotImplementedException("Order export is not written yet.");
    }
</script>
<html><head><title>Export</title></head><body></body></html>
