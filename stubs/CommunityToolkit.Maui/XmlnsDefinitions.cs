// Stand-in for CommunityToolkit.Maui: maps the toolkit's XAML namespace onto the stand-in's CLR
// namespaces, so `xmlns:toolkit="http://schemas.microsoft.com/dotnet/2022/maui/toolkit"` resolves.
using Microsoft.Maui.Controls;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Views")]
[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Converters")]
