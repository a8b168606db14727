<%@ Application Inherits="Norvorio.Payment.WebServices.WebApiApplication" Language="C#" %>
