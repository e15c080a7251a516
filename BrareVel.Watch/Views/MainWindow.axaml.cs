/*
 * Keeps a log list scrolled to its end while the view model's AutoScroll is on, and lets a press
 * on the already selected row clear the selection. The constructor creates the view model.
 * OnOpened finds the list and its inner ScrollViewer, and WireViewModel moves the collection and
 * property subscriptions to whichever view model is current. OnClosed removes these handlers and
 * disposes the view model.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BrareVel.Watch.ViewModels;

namespace BrareVel.Watch.Views;

public sealed partial class MainWindow : Window
{
	private ListBox? _logList;
	private ScrollViewer? _logScroll;
	private MainViewModel? _vm;

	public MainWindow()
	{
		InitializeComponent();
		Opened += OnOpened;
		DataContextChanged += OnDataContextChanged;
		Closed += OnClosed;
		DataContext = new MainViewModel();
	}

	private void InitializeComponent()
	{
		AvaloniaXamlLoader.Load(this);
	}

	private void OnOpened(object? sender, EventArgs e)
	{
		_logList = this.FindControl<ListBox>("LogList");
		// This lookup runs only once, on open. If no ScrollViewer is found, _logScroll stays null
		// and every auto-scroll attempt returns early.
		_logScroll = _logList?.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault();
		if (_logList is not null)
		{
			// Tunnel routing lets the window see the press before the ListBox handles it.
			_logList.AddHandler(PointerPressedEvent, OnLogListPointerPressed, RoutingStrategies.Tunnel, handledEventsToo: false);
		}
		WireViewModel(DataContext as MainViewModel);
		Dispatcher.UIThread.Post(TryAutoScroll, DispatcherPriority.Loaded);
	}

	private void OnDataContextChanged(object? sender, EventArgs e) => WireViewModel(DataContext as MainViewModel);

	private void WireViewModel(MainViewModel? next)
	{
		// This check prevents a second subscription when both OnOpened and DataContextChanged
		// report the same view model.
		if (ReferenceEquals(_vm, next)) return;
		if (_vm is not null)
		{
			_vm.FilteredLogLines.CollectionChanged -= OnFilteredLogLinesChanged;
			_vm.PropertyChanged -= OnVmPropertyChanged;
		}
		_vm = next;
		if (_vm is not null)
		{
			_vm.FilteredLogLines.CollectionChanged += OnFilteredLogLinesChanged;
			_vm.PropertyChanged += OnVmPropertyChanged;
		}
	}

	private void OnFilteredLogLinesChanged(object? sender, NotifyCollectionChangedEventArgs e)
	{
		if (e.Action == NotifyCollectionChangedAction.Add || e.Action == NotifyCollectionChangedAction.Reset)
			TryAutoScroll();
	}

	private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
	{
		if (e.PropertyName == nameof(MainViewModel.AutoScroll) && _vm?.AutoScroll == true)
			TryAutoScroll();
	}

	private void TryAutoScroll()
	{
		if (_vm?.AutoScroll != true || _logScroll is null)
			return;
		// The scroll is posted at both Background and Loaded priority to give it another attempt
		// after pending layout work. ScrollLogToEnd checks the conditions again because AutoScroll
		// may be off by the time the posts run.
		Dispatcher.UIThread.Post(ScrollLogToEnd, DispatcherPriority.Background);
		Dispatcher.UIThread.Post(ScrollLogToEnd, DispatcherPriority.Loaded);
	}

	private void ScrollLogToEnd()
	{
		if (_vm?.AutoScroll != true || _logScroll is null)
			return;
		_logScroll.ScrollToEnd();
	}

	private void OnLogListPointerPressed(object? sender, PointerPressedEventArgs e)
	{
		if (_logList is null || _vm is null)
			return;
		// If the pressed row is already selected, the selection is set to null and the press is
		// marked handled. A press on any other row falls through to normal ListBox selection.
		if (e.Source is Control ctrl && ctrl.FindAncestorOfType<ListBoxItem>() is { DataContext: LogLineVm row })
		{
			if (ReferenceEquals(_vm.SelectedLogLine, row))
			{
				_vm.SelectedLogLine = null;
				e.Handled = true;
			}
		}
	}

	private void OnClosed(object? sender, EventArgs e)
	{
		if (_vm is not null)
		{
			_vm.FilteredLogLines.CollectionChanged -= OnFilteredLogLinesChanged;
			_vm.PropertyChanged -= OnVmPropertyChanged;
			// The window made this view model, so closing it stops the view model's pollers too.
			_vm.Dispose();
			_vm = null;
		}
		if (_logList is not null)
			_logList.RemoveHandler(PointerPressedEvent, OnLogListPointerPressed);
		Opened -= OnOpened;
		DataContextChanged -= OnDataContextChanged;
		Closed -= OnClosed;
	}
}
