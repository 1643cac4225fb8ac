<%@ Application Inherits="Sylebex.Example.ShopApplication" Language="C#" %>
