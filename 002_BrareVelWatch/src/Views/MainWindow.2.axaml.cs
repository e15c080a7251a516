using BrareVel.Watch.ViewModels;
using Avalonia.Interactivity;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using System.Text.Json;
using Avalonia.Platform.Storage;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;
using IOPath = System.IO.Path;
using LiveChartsCore.Kernel;
using LiveChartsCore.Measure;

namespace BrareVel.Watch.Views;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Holds no logic of its own; every value shown comes through bindings to the assigned
    /// DataContext.
    /// </summary>
    public MainWindow()
    {
        // Sets no DataContext, so the window's bindings resolve only once one is assigned
        // elsewhere.
        InitializeComponent();
    }
}
