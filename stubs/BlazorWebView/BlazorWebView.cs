// Stand-in for the package Microsoft.AspNetCore.Components.WebView.Wpf, which the package
// registry here does not serve. src/AcademyManager.csproj compiles it only off Windows; on Windows
// the real package is used. It has only what MainWindow uses, with the package's names: the
// control holds what it is given and shows nothing, since the real one is a browser host and is
// not rebuilt here.
using System;
using System.Collections.ObjectModel;
using System.Windows.Controls;

namespace Microsoft.AspNetCore.Components.WebView.Wpf
{
    internal class BlazorWebView : Control
    {
        public string? HostPage { get; set; }
        public IServiceProvider? Services { get; set; }
        public string StartPath { get; set; } = "/";
        public RootComponentsCollection RootComponents { get; } = new();
    }

    internal class RootComponentsCollection : ObservableCollection<RootComponent>
    {
    }

    internal class RootComponent
    {
        public string? Selector { get; set; }
        public Type? ComponentType { get; set; }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    internal static class BlazorWebViewServiceCollectionExtensions
    {
        public static IServiceCollection AddWpfBlazorWebView(this IServiceCollection services) => services;
    }
}
