/*
 * A modal dialog that takes a host code, looks up the meeting through the lookup service and asks
 * the user to confirm the title it finds. The flow object keeps the pending lookup result between
 * the lookup step and the confirm step, and the window switches between the two panels around it.
 * Only Confirm sets SelectedMeeting and a true DialogResult. Cancel, Escape and closing without
 * confirming each cancel any pending lookup in the service.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PCSubtitle.Core.Contracts;
using PCSubtitle.Core.Models;

namespace PCSubtitle.App;

public partial class MeetingSelectionWindow : Window
{
    private readonly IMeetingLookupService _meetingLookupService;
    /// <summary>
    /// Holds the looked-up meeting until Confirm, so Confirm does nothing unless a lookup has
    /// succeeded since the last re-entry or cancel.
    /// </summary>
    private readonly MeetingSelectionFlow _flow;

    public MeetingSelectionWindow(IMeetingLookupService meetingLookupService, string currentMeetingTitle)
    {
        _meetingLookupService = meetingLookupService;
        _flow = new MeetingSelectionFlow(currentMeetingTitle);
        InitializeComponent();
    }

    public MeetingLookupResult? SelectedMeeting { get; private set; }

    private void OnContentRendered(object? sender, EventArgs e)
    {
        FocusHostCode();
    }

    private void OnHostCodeChanged(object sender, TextChangedEventArgs e)
    {
        LookupButton.IsEnabled = MeetingSelectionFlow.CanLookup(HostCodeTextBox.Text);
    }

    private async void OnLookupClick(object sender, RoutedEventArgs e)
    {
        // Repeats the rule that drives the button state, so an unusable code returns before the
        // service is called.
        if (!MeetingSelectionFlow.CanLookup(HostCodeTextBox.Text))
        {
            return;
        }

        // The button stays disabled while the lookup is awaited, so a second click cannot start an
        // overlapping lookup.
        LookupButton.IsEnabled = false;
        LookupErrorText.Visibility = Visibility.Collapsed;

        try
        {
            var lookupResult = await _meetingLookupService.LookupAsync(HostCodeTextBox.Text);
            _flow.ShowLookupResult(lookupResult);
            MeetingTitleText.Text = lookupResult.Title;

            SetDialogStep("MeetingConfirmTitle", "MeetingFoundLabel");
            LookupPanel.Visibility = Visibility.Collapsed;
            ConfirmPanel.Visibility = Visibility.Visible;
        }
        catch (InvalidOperationException ex)
        {
            // Only InvalidOperationException is shown inline, and the lookup panel stays visible.
            // Other exception types are not caught here.
            LookupErrorText.Text = ex.Message;
            LookupErrorText.Visibility = Visibility.Visible;
        }
        finally
        {
            // Runs on success and failure alike, restoring the button from whatever text is in the
            // box now.
            LookupButton.IsEnabled = MeetingSelectionFlow.CanLookup(HostCodeTextBox.Text);
        }
    }

    private async void OnReenterClick(object sender, RoutedEventArgs e)
    {
        // Cancellation is awaited before the flow and panels are reset to the host-code step.
        await _meetingLookupService.CancelPendingAsync();
        _flow.ReenterHostCode();

        SetDialogStep("MeetingSelectionTitle", "MeetingSelectionInstruction");
        ConfirmPanel.Visibility = Visibility.Collapsed;
        LookupPanel.Visibility = Visibility.Visible;
        FocusHostCode();
    }

    private void OnConfirmClick(object sender, RoutedEventArgs e)
    {
        if (_flow.PendingMeeting is null)
        {
            return;
        }

        SelectedMeeting = _flow.ConfirmPendingMeeting();
        HostCodeTextBox.Clear();
        // Setting DialogResult on a window shown with ShowDialog closes it.
        DialogResult = true;
    }

    private async void OnCancelClick(object sender, RoutedEventArgs e)
    {
        await _meetingLookupService.CancelPendingAsync();
        _flow.Cancel();
        HostCodeTextBox.Clear();
        DialogResult = false;
    }

    private async void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }

        // Set before the await, because event routing continues as soon as the handler yields.
        // Setting it afterwards would let Escape reach other handlers.
        e.Handled = true;
        await _meetingLookupService.CancelPendingAsync();
        _flow.Cancel();
        HostCodeTextBox.Clear();
        DialogResult = false;
    }

    private async void OnClosed(object? sender, EventArgs e)
    {
        // A confirmed selection is kept. Every other way of closing also cancels the pending
        // lookup.
        if (DialogResult != true)
        {
            await _meetingLookupService.CancelPendingAsync();
        }

        HostCodeTextBox.Clear();
    }

    private void FocusHostCode()
    {
        HostCodeTextBox.Focus();
        Keyboard.Focus(HostCodeTextBox);
    }

    private void SetDialogStep(string titleResourceKey, string descriptionResourceKey)
    {
        // Resource references are resolved dynamically, so the window title and header follow
        // later changes to the resources.
        SetResourceReference(TitleProperty, titleResourceKey);
        DialogTitleText.SetResourceReference(TextBlock.TextProperty, titleResourceKey);
        DialogDescriptionText.SetResourceReference(TextBlock.TextProperty, descriptionResourceKey);
    }

    private void OnHeaderMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left || Mouse.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        // Presses that land inside a button are left alone, so header buttons still get their
        // clicks instead of starting a drag.
        if (FindVisualAncestor<System.Windows.Controls.Primitives.ButtonBase>(e.OriginalSource as DependencyObject) is not null)
        {
            return;
        }

        DragMove();
    }

    /// <summary>
    /// Walks up from the element (through the logical parent of text content, which has no visual
    /// parent) and returns the nearest ancestor of type T, or the element itself when it is one.
    /// </summary>
    private static T? FindVisualAncestor<T>(DependencyObject? element) where T : DependencyObject
    {
        while (element is not null and not T)
        {
            // For example, a click on a Run inside a button's TextBlock steps through the logical
            // parent to the TextBlock, then through visual parents up to the button.
            element = element is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                ? System.Windows.Media.VisualTreeHelper.GetParent(element)
                : LogicalTreeHelper.GetParent(element);
        }
        return element as T;
    }
}
