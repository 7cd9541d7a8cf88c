/*
 * Shows a popup that asks for a server's user name and password and returns the answer to an
 * awaiting caller. GetAskRet creates the page, pushes it, and awaits the page's completion source.
 * OK, Cancel (through OnClose) and the back button each pop the popup and complete that source. OK
 * returns the typed pair and stores the checkbox state in the server's RememberAskPass. Cancel and
 * back return a pair of nulls.
 */
using FTPRushCore.Settings;
using RGPopup.Maui.Pages;
using RGPopup.Maui.Services;

namespace FTPRushMaui.Views;

public partial class AskPassPage : PopupPage
{
    /// <summary>
    /// One per page, so each prompt completes its own caller.
    /// </summary>
    TaskCompletionSource<Tuple<string, string>> tcs;//user,password

    public string PassWord{ get; set;}
    public string UserName{ get; set;}
    private FTPRushCore.Models.Server m_Server;
    public AskPassPage(FTPRushCore.Models.Server server)
	{
		InitializeComponent();

        tcs = new TaskCompletionSource<Tuple<string, string>>();
        // Tapping outside the popup does not dismiss it, so the caller's task only ends through a
        // button or back.
        CloseWhenBackgroundIsClicked = false;
        labelInput.Text= Options.Lang[L.N179];
        this.labelTitle.Text = server.Host;
		
		this.labelUser.Text = Options.Lang[L.N172]+":";
		this.labelPass.Text = Options.Lang[L.N173]+":";
		this.ButtonOK.Text = Options.Lang[L.N89];
        this.ButtonCancel.Text = Options.Lang[L.N238];
        // If the server has no stored user name, the field stays editable; otherwise it is
        // prefilled and locked.
        if (string.IsNullOrEmpty(server.Username))
		{
			this.entryUser.IsEnabled = true;
            this.labelUser.IsEnabled = true;
        }
        else
		{
			this.entryUser.Text = server.Username;
			this.entryUser.IsEnabled = false;
            this.labelUser.IsEnabled = false;
        }
        this.CheckBoxAlways.IsChecked = true;
        this.CheckBoxAlways.Text = Options.Lang[L.N180];

        this.m_Server = server;
        
    }
   
    private async void OnClose(object sender,EventArgs e)
    {
        // The popup is removed before the result is set, so the caller resumes after it is gone.
        await PopupNavigation.Instance.PopAsync(true);

		Tuple<string, string> tuple;
		if (sender == this.ButtonOK)
		{
			this.UserName = this.entryUser.Text;
            this.PassWord = this.entryPass.Text;
			tuple = Tuple.Create(this.entryUser.Text, this.entryPass.Text);
            this.m_Server.RememberAskPass = this.CheckBoxAlways.IsChecked;
        }
		else
		{
            tuple = Tuple.Create<string, string>(null, null);
        }
		// TrySetResult does nothing once the task is already complete.
		tcs.TrySetResult(tuple);
        
    }
    protected override  bool OnBackButtonPressed()
    {
        // This pop is not awaited, so the result is set without waiting for it.
        PopupNavigation.Instance.PopAsync(true);

		var tuple = Tuple.Create<string, string>(null, null);
        tcs.TrySetResult(tuple);
        // Returning true stops the platform's default back handling.
        return true;
    }

    public async static Task<Tuple<string,string>> GetAskRet(FTPRushCore.Models.Server server)
    {
        AskPassPage page = new AskPassPage(server);
        ////调用这句，显示AskPassPage UIpage,但是又不会阻塞下面的代码执行
        await PopupNavigation.Instance.PushAsync(page, true);

        //等待 page中调用tcs.TrySetResult(tuple);
        return await page.tcs.Task;
    }
}
