<%@ Application Codebehind="Global.asax.cs" Inherits="WeldaRio.CGlobal" Language="C#" %>
