/*
 * Shows a popup asking what to do when a transfer target already exists, and returns the answer as
 * an AskRet. GetAskRet builds the page, pushes it and awaits a static TaskCompletionSource that
 * the constructor creates. The OK, Cancel and back-button handlers each close the popup and
 * complete that source, which resumes the caller.
 */
using FTPRushCore;
using FTPRushCore.Models;
using FTPRushCore.Settings;
using FTPRushMaui.Extensions;
using RGPopup.Maui.Pages;
using RGPopup.Maui.Services;

namespace FTPRushMaui.Views;

public partial class AskActionPage : PopupPage
{
    /// <summary>
    /// Shared by all instances and replaced by each constructor, so GetAskRet reads it only after
    /// building its page.
    /// </summary>
    private static TaskCompletionSource<AskRet> tcs;
    public AskActionPage(TransferFileInfo source, TransferFileInfo target)
    {
        InitializeComponent();
        // Keeps the popup open on background taps, so the task completes only through a handler.
        CloseWhenBackgroundIsClicked = false;
        tcs = new TaskCompletionSource<AskRet>();
        LabelChooseAction.Text = Options.Lang[L.选择操作] + "," + Options.Lang[L.目标存在时];
        LabelSource.Text = Options.Lang[L.待操作对象];
        ImageSource.Source = ImageManager.GetImage(source);
        LabelSourceName.Text = source.Name;
        LabelSourceSize.Text = source.Size.FormatBytes();
        LabelSourceDate.Text = source.Date.ToString("yyyy-MM-dd HH:mm:ss");
        LabelTarget.Text = Options.Lang[L.目标对象];
        ImageTarget.Source = ImageManager.GetImage(target);
        LabelTargetName.Text = target.Name;
        LabelTargetSize.Text = target.Size.FormatBytes();
        LabelTargetDate.Text = target.Date.ToString("yyyy-MM-dd HH:mm:ss");
        LabelOverwrite.Text = Options.Lang[L.覆盖现有];
        LabelResume.Text = Options.Lang[L.续传];
        LabelRename.Text = Options.Lang[L.重命名];
        LabelSkip.Text = Options.Lang[L.跳过];
        CheckBoxAlways.Text = Options.Lang[L.始终使用此操作];
        Overwrite.IsChecked = true;
        ButtonOK.Text = Options.Lang[L.确定];
        ButtonCancel.Text = Options.Lang[L.取消];
    }

    public async void OnCancelClicked(object sender, EventArgs args)
    {
        await PopupNavigation.Instance.PopAsync(true);
        AskRet ret = new AskRet();
        ret.TaskExist = TargetExist.跳过;
        ret.Always = false;
        // TrySetResult ignores the call instead of throwing if another handler already completed
        // the task.
        tcs.TrySetResult(ret);
    }

    public async void OnDoneClicked(object sender, EventArgs args)
    {
        await PopupNavigation.Instance.PopAsync(true);
        AskRet ret = new AskRet();
        // Options are tested in the order Overwrite, Resume, Rename, Skip, and the first checked
        // one decides TaskExist.
        if (Overwrite.IsChecked)
        {
            ret.TaskExist = TargetExist.覆盖;
        }
        else if (Resume.IsChecked)
        {
            ret.TaskExist = TargetExist.续传;
        }
        else if (Rename.IsChecked)
        {
            ret.TaskExist = TargetExist.重命名;
        }
        else if (Skip.IsChecked)
        {
            ret.TaskExist = TargetExist.跳过;
        }
        ret.Always = CheckBoxAlways.IsChecked;
        tcs.TrySetResult(ret);
    }

    protected override bool OnBackButtonPressed()
    {
        _ = PopupNavigation.Instance.PopAsync(true);
        AskRet ret = new AskRet();
        ret.TaskExist = TargetExist.跳过;
        ret.Always = false;
        tcs.TrySetResult(ret);
        // Returning true stops the platform's own back handling; the popup is closed above
        // instead, and the answer counts as 跳过 without Always.
        return true;
    }

    public static async Task<AskRet> GetAskRet(TransferFileInfo source, TransferFileInfo target)
    {
        AskActionPage page = new AskActionPage(source, target);
        await PopupNavigation.Instance.PushAsync(page, true);
        // Completes when one of the handlers sets the result.
        return await tcs.Task;
    }
}
