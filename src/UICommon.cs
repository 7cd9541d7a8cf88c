/*
 * Connects the core library to the MAUI user interface. GUIHelper implements IGuiHelper by
 * forwarding messages, file-list updates, rename prompts, password requests and file-exist
 * questions to App and the popup pages. PageExtension adds an exit confirmation to any content
 * page.
 */
using System;
using FTPRushMaui.Views;
using FTPRushCore;
using FTPRushCore.Settings;
using FTPRushCore.Models;

namespace FTPRushMaui
{
    public static class PageExtension
    {
        public static async void ConfirmExit(this ContentPage page)
        {
            // Quit runs only when the user taps Yes. The method is async void, so callers cannot
            // await it or catch its exceptions.
            if (await page.DisplayAlert("Confirm", "Are you sure you want to exit FTP Rush?", "Yes", "No"))
            {
                Rush.GuiHelper.Quit();
            }
        }
    }

    public class GUIHelper : FTPRushCore.IGuiHelper
    {
        public void ShowMessage(string title, string msg)
        {
            MessagePage.ShowMessage(title, msg);
        }

        public void Quit()
        {
        }

        public int ColorFromRGB(int r, int g, int b)
        {
            return 0;
        }

        public void ResizeImage(string filepath, float width, float height, RushFileInfo item)
        {
            
        }

        public async void ResetFileList(string dir, Server serverItem)
        {
            // The current application is cast to App. The async void wrapper lets core code start
            // the reset without waiting for it.
            await (Application.Current as App).ResetFileList(dir, serverItem);
        }
        public async void RefreshFileList(Server serverItem)
        {
            await (Application.Current as App).RefreshFileList(serverItem);
        }
        public async Task<string> GetNewFileName(string oldname)
        {
            var page = App.GetPage(PageType.Transfer);
            // The rename prompt is pushed onto the transfer page's navigation stack and is given
            // only the last path part of oldname.
            return await RenamePage.GetNewName(page.Navigation, Rush.GetPathLastPart(oldname));
        }

        public async Task<Tuple<string, string>> AskPassWord(Server server)
        {
            return await AskPassPage.GetAskRet(server);
        }

        public async Task ConnectServer(Server serverItem)
        {
        }

        public async Task<AskRet> AskFileExistAction(TransferFileInfo source, TransferFileInfo target)
        {
            return await AskActionPage.GetAskRet(source, target);

        }

        public void OpenUrl(string url)
        {

        }

        public string LoadSetting(string key)
        {
            return string.Empty;
        }

        public async void SaveSetting(string key, string setting)
        {

        }
    }
}
