<%@ Control Language="C#" AutoEventWireup="true" Inherits="CMS.Ecommerce.Web.UI.CMSPaymentGatewayForm" %>
