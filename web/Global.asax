<%@ Application Codebehind="Global.asax.cs" Inherits="OBBEVEX.Internal.MVC.MvcApplication" Language="C#" %>
