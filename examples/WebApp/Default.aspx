<%@ Page Language="C#" %>
<html>
<head><title>Orders</title></head>
<body><p>Orders at <%= DateTime.Now.ToShortTimeString() %></p></body>
</html>
