/*
 * Shows a popup for choosing the default action, filling a picker with localized labels and
 * preselecting the saved setting. Done closes the popup, stores and saves the choice, then
 * refreshes the settings page.
 */
using FTPRushCore.Settings;
using RGPopup.Maui.Pages;
using RGPopup.Maui.Services;

namespace FTPRushMaui.Views;

public partial class SettingActionPage
{
    public SettingActionPage()
    {
        InitializeComponent();
        SetLanguage();
        
        PickerAction.Items.Add(Options.Lang[L.Null]);
        PickerAction.Items.Add(Options.Lang[L.DownloadOnly]);
        PickerAction.Items.Add(Options.Lang[L.DownloadAndDelete]);
        
        // Picker positions map straight onto ActionType values, so the item order above must match
        // the enum's numbering.
        PickerAction.SelectedIndex = (int)Options.Setting.DefaultActionType;
		
		CloseWhenBackgroundIsClicked = false;
    }
    
    public async void OnDoneClicked(object sender, EventArgs args)
    {
    	await PopupNavigation.Instance.PopAsync();
    	
    	Options.Setting.DefaultActionType = (ActionType)PickerAction.SelectedIndex;
    	
    	Options.Save();
    	
    	SettingPage.Instance().LoadValue();
    }
    
    protected override bool OnBackButtonPressed()
    {
        return true;
    }
    
    public void SetLanguage()
    {
    	LabelAction.Text = Options.Lang[L.DefaultAction];
		ButtonOK.Text = Options.Lang[L.OK];
    }
}
