/*
 * Shows a modal popup that collects a file name, a queue flag and an optional save-as name, and
 * reports the outcome through TCS. Callers await TCS.Task; it yields true only when OK is pressed
 * with the needed names filled in, and after OK the properties hold the entered values.
 */
using System;
using System.Collections.Generic;
using Microsoft.Maui.Controls;
using System.Threading.Tasks;
using RGPopup.Maui.Pages;
using RGPopup.Maui.Services;
using System.Security;
using FTPRushCore.Settings;
using static FTPRushCore.Settings.Options;

namespace FTPRushMaui.Views;

public partial class ManualTransferPage : PopupPage
{
    public string FileName { get; set; }
    public bool Queue { get; set; }
    public bool SaveAs { get; set; }
    public string SaveAsFileName { get; set; }
    /// <summary>
    /// TrySetResult is used on every path, so only the first close sets a result and later ones are
    /// no-ops.
    /// </summary>
    public TaskCompletionSource<bool> TCS;

    
    public ManualTransferPage()
    {
        InitializeComponent();
        this.TCS = new TaskCompletionSource<bool>();
        this.CloseWhenBackgroundIsClicked = false;

        labelTitle.Text = Lang[L.ManualTransfer];
        labelFileName.Text = Lang[L.Collect] + ":";

        ButtonOK.Text = Lang[L.OK];
        ButtonCancel.Text = Lang[L.Cancel];

        checkBoxQueue.IsChecked = false;
        checkBoxQueue.Text = Lang[L.Queue];

        labelNewName.Text = Lang[L.SaveAs];
        labelNewName.IsVisible = false;
        entryNewName.IsVisible = false;

        checkBoxRename.IsChecked = false;
        checkBoxRename.Text = Lang[L.SaveAsCheckBox];

        // Shows the save-as label and entry only while the rename box is checked.
        checkBoxRename.CheckedChanged += (b, c) =>
        {
            labelNewName.IsVisible = checkBoxRename.IsChecked;
            entryNewName.IsVisible = checkBoxRename.IsChecked;
        };

    }

    async void OnClose(object sender, EventArgs e)
    {
        await PopupNavigation.Instance.PopAsync();

        // The popup is popped before the result is set, so awaiting code resumes once it has
        // closed.
        if (sender == ButtonOK)
        {
            FileName = entryFileName.Text!;
            Queue = checkBoxQueue.IsChecked;
            SaveAs = checkBoxRename.IsChecked;
            SaveAsFileName = entryNewName.Text!;

            // && binds tighter than ||, so this fails on an empty file name, or on an empty
            // save-as name while save-as is checked.
            if (SaveAs && string.IsNullOrEmpty(SaveAsFileName) || string.IsNullOrEmpty(FileName))
            {
                TCS.TrySetResult(false);
            }
            else
            {
                TCS.TrySetResult(true);
            }
        }
        else
        {
            TCS.TrySetResult(false);
        }
    }

    protected override bool OnBackButtonPressed()
    {
        PopupNavigation.Instance.PopAsync();
        this.TCS.TrySetResult(false);
        // Returning true stops the system from handling the back press itself.
        return true;
    }

}
