/*
 * Resolves a window and its view model from the service provider, lets an optional callback set up
 * the view model, then binds it as DataContext.
 */
using System;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Elrinex.Desktop.Common.Services;

namespace Elrinex.Desktop.App.Services.Impl;

public class WindowFactory : IWindowFactory
{
    private readonly IServiceProvider _serviceProvider;

    public WindowFactory(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public Window CreateWindow<TWindow, TViewModel>(Action<TViewModel>? viewModelInitializer = null)
        where TWindow : Window where TViewModel : class
    {
        var window = _serviceProvider.GetRequiredService<TWindow>();
        var viewModel = _serviceProvider.GetRequiredService<TViewModel>();

        // Runs before binding, so the window gets a set-up view model.
        viewModelInitializer?.Invoke(viewModel);

        window.DataContext = viewModel;

        return window;
    }
}
