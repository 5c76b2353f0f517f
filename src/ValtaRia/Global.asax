<%@ Application Codebehind="Global.asax.cs" Inherits="ValtaRia.WebApiApplication" Language="C#" %>
