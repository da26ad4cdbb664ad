<%@ Page Language="C#" ContentType="text/plain" %>
Orders: none. </head> stays as it is in text.
