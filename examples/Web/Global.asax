<%@ Application Inherits="WebExample.Global" Language="C#" %>
