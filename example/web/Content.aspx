<%@ Page Language="C#" %>
<% MagSiteLib.ModulaFRedirector.Redirect(Response, Request); %>
