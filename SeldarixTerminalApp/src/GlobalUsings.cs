global using Seldarix.Terminal.App.Controls;
