/*
 * A .NET MAUI page, opened for one file name, shows or hides groups of web-link option controls in
 * response to switch toggles. The constructor saves the file name, hides the password, limit and
 * expiry rows and their input controls, then calls GetWebLinkStatus. The main switch reveals or
 * hides the three option rows and switches the OK button label between Next and OK. Each row's own
 * switch then reveals its input controls.
 */
using System.Text.Json;

using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Storage;

using FTPRushCore;

namespace FTPRushMaui.Views;

public partial class WebLinkPage : ContentPage
{
	string FileName;

	public WebLinkPage(string filename)
	{
		InitializeComponent();
		FileName = filename;

		// All seven groups start hidden, so they appear only when a toggle handler makes them
		// visible.
		PassLayout.IsVisible = false;
       		LimitLayout.IsVisible = false;
		ExpireLayout.IsVisible = false;
        	PassLayoutControl.IsVisible = false;
        	LimitLayoutControl.IsVisible = false;
        	DatePickerLayout.IsVisible = false;
        	TimePickerLayout.IsVisible = false;
		GetWebLinkStatus();
	}

	public async void OnShareButtonClicked(object sender, EventArgs eventArgs)
	{
	}

	public async void OnEnableWebLinkToggle(object sender, ToggledEventArgs eventArgs)
	{
	    // Only the three rows change here; the inner control layouts keep whatever visibility
	    // their own switches last gave them.
	    if( eventArgs.Value == true )
	    {
	        PassLayout.IsVisible = true;
       		LimitLayout.IsVisible = true;
		ExpireLayout.IsVisible = true;

		OKButton.Text = "Next";
	    }
	    else
	    {
	        PassLayout.IsVisible = false;
       		LimitLayout.IsVisible = false;
		ExpireLayout.IsVisible = false;
		OKButton.Text = "OK";
	    }
	}

	void OnEnableExpireToggle(object sender, ToggledEventArgs eventArgs)
	{
	    // The date and time pickers are always shown or hidden together.
	    if( eventArgs.Value == true )
	    {
	        DatePickerLayout.IsVisible = true;
	        TimePickerLayout.IsVisible = true;
	    }
	    else
	    {
                DatePickerLayout.IsVisible = false;
                TimePickerLayout.IsVisible = false;
	    }
	}

	void OnEnablePasswordToggle(object sender, ToggledEventArgs eventArgs)
	{
	    if( eventArgs.Value == true )
	    {
	        PassLayoutControl.IsVisible = true;
	    }
	    else
	    {
                PassLayoutControl.IsVisible = false;
	    }
	}

	void OnEnableLimitToggle(object sender, ToggledEventArgs eventArgs)
	{
	    if( eventArgs.Value == true )
	    {
	        LimitLayoutControl.IsVisible = true;
	    }
	    else
	    {
                LimitLayoutControl.IsVisible = false;
	    }
	}

	async void GetWebLinkStatus()
	{
	}

    public void OnDateEntryClicked(object sender, EventArgs args)
    {
    }

   void DatePicker_DateSelected(object sender, DateChangedEventArgs e)
    {
    }
}
