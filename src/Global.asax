<%@ Application Codebehind="Global.asax.cs" Inherits="Selrezo.Was.Project.ErpReport.WebApiApplication" Language="C#" %>
