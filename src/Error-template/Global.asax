<%@ Application Language="C#" Inherits="Umbraco.Core.UmbracoApplicationBase" %>
