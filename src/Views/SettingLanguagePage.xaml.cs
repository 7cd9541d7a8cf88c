/*
 * Shows a popup for choosing the interface language, preselecting the saved one. Done closes it,
 * loads and saves the picked language, then relabels the app and the settings page.
 */
using FTPRushCore.Settings;
using Microsoft.Maui.Controls.Xaml;
using RGPopup.Maui.Pages;
using RGPopup.Maui.Services;

namespace FTPRushMaui.Views;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class SettingLanguagePage
{
    public SettingLanguagePage()
    {
        InitializeComponent();
        SetLanguage();
        
        foreach (string key in Options.LangList)
        {
        	PickerLanguage.Items.Add(key);
        }
        
        // The picker was filled from the same list, so list positions and picker positions line
        // up.
        PickerLanguage.SelectedIndex = Options.LangList.IndexOf(Options.Setting.Lang);
		
		CloseWhenBackgroundIsClicked = false;
    }
    
    public async void OnDoneClicked(object sender, EventArgs args)
    {
    	await PopupNavigation.Instance.PopAsync();
    	
    	Options.LoadLang(Options.LangList[this.PickerLanguage.SelectedIndex]);
    	
    	Options.Save();
    	
    	App.SetLanguage();
    	
    	// Errors while refreshing the settings page are swallowed, so the saved language change
    	// stands regardless.
    	try
    	{
    		SettingPage page = SettingPage.Instance();
    		
    		page?.SetLanguage();
    		
    		page?.LoadValue();
    	}
    	catch{}
    }
    
    protected override bool OnBackButtonPressed()
    {
        return true;
    }
    
    public void SetLanguage()
    {
    	LabelLanguage.Text = Options.Lang[L.Language];
		ButtonOK.Text = Options.Lang[L.OK];
    }
}
