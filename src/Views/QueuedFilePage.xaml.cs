/*
 * Code-behind for a page that lists the shared transfer queue and lets the user select rows,
 * delete the selected ones, or start, stop and clear the queue through the TransferManager
 * singleton. Tapping a row toggles its selection while the bottom toolbar is showing, and opens
 * the task detail page otherwise. SetButtonState recounts the selection after each change and sets
 * the select-all label and icon, the delete button's enabled state and the toolbar's visibility.
 * The three MenuItem fields hold localized text and commands so OnMoreClicked can build an action
 * sheet from them.
 */
using FTPRushCore.Models;
using FTPRushCore.Protocol;
using FTPRushCore.Settings;
using FTPRushCore.Transfer;
using FTPRushMaui.ViewModels;
using RGPopup.Maui.Pages;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FTPRushMaui.Views;

public partial class QueuedFilePage : ContentPage
{
    private MenuItem _startProcess = new MenuItem();
    private MenuItem _stopProcess = new MenuItem();
    private MenuItem _clear = new MenuItem();

    public QueuedFilePage()
	{
		InitializeComponent();
		// Binding to the singleton means this page shows the same queue that other views of the
		// TransferViewModel see.
		BindingContext = TransferViewModel.Instance();
        SetButtonState(true);

        SetLanguage();

        // Without these commands, the Execute call in OnMoreClicked would be skipped by its null
        // check and picking a menu entry would do nothing.
        this._startProcess.Command = new Command(this.StartProcess);
        this._stopProcess.Command = new Command(this.StopProcess);
        this._clear.Command = new Command(this.Clear);
    }

   
    private void OnItemClicked(object sender, EventArgs args)
    {
        if (sender is Grid grid && grid.BindingContext is TransferItem item)
        {
            // The toolbar's visibility serves as the selection-mode flag.
            if (this.IsToolbarVisible())
            {
                item.IsSelected = !item.IsSelected;
                // Passing true hides the toolbar once the last selected row is toggled off.
                SetButtonState(true);
            }
            else
            {
                TaskDetailPage.ShowTaskDetail(Navigation, item);
            }
        }
    }
    
    public void OnButtonClicked(object sender, EventArgs args)
    {
        if (sender is Button button)
        {
            if (button == Button_Select)
            {
                // The action is chosen from the button's current text, which SetButtonState set,
                // so the text doubles as the button's state.
                if (button.Text == Options.Lang[L.STR_LIST_SELECT_ALL]) //모두 선택
                {
                    foreach (var row in TransferViewModel.Instance().QueueItems)
                    {
                        row.IsSelected = true;
                    }
                }
                else
                {
                    foreach (var row in TransferViewModel.Instance().QueueItems)
                    {
                        row.IsSelected = false;
                    }
                }      
                // Passing false keeps the toolbar open after "unselect all", even though nothing
                // is selected any more.
                SetButtonState(false);
                return;
            }
            else if (button == Button_Delete) //지우기
            {
                
                // Iterates over a copy so that removing items does not change the collection being
                // enumerated.
                foreach (var item in TransferViewModel.Instance().QueueItems.ToList())
                {
                    if (item.IsSelected)
                    {
                        TransferViewModel.Instance().QueueItems.Remove(item);
                    }
                }
            }
            
            // After a delete, control falls through to the else branch; with every selected row
            // removed the count is zero, so the toolbar hides.
            if (button == Button_Cancel) //cancel
            {
                foreach (var row in TransferViewModel.Instance().QueueItems)
                {
                    row.IsSelected = false;
                }
                // The toolbar is hidden directly, so the button labels stay as they were until the
                // next SetButtonState call.
                BottomToolBar.IsVisible = false;
            }
            else
            {
                SetButtonState(true);
            }
        }
    }

    public bool IsToolbarVisible()
    {
        return BottomToolBar.IsVisible;
    }

    private int GetSelectedCount()
    {
        int selected = 0;
        foreach (var row in TransferViewModel.Instance().QueueItems)
        {
            if (row.IsSelected) selected++;
        }
        return selected;
    }
    
    //버튼 표시 설정
    public void SetButtonState(bool pop)
    {
        this.Button_Delete.Text = Options.Lang[L.STR_LIST_DELETE]; //지우기
        this.Button_Cancel.Text = Options.Lang[L.STR_INIT_CANCEL]; //취소

        // With an empty queue, 0 equals 0, so the button offers "unselect all" even though there
        // is nothing to select.
        var selected = GetSelectedCount();
        //select all 버튼
        if (selected == TransferViewModel.Instance().QueueCount)
        {
            this.Button_Select.ImageSource = "unselect_all.png";
            this.Button_Select.Text = Options.Lang[L.STR_LIST_UNSELECT_ALL]; //모두해제
        }
        else
        {
            this.Button_Select.ImageSource = "select_all.png";
            this.Button_Select.Text = Options.Lang[L.STR_LIST_SELECT_ALL]; //모두 선택하기
        }

        //하나라도 선택되었을 경우 삭제버튼 활성화
        if (selected >= 1)
        {
            this.Button_Delete.IsEnabled = true;
            this.BottomToolBar.IsVisible = true;
        }
        else
        {
            this.Button_Delete.IsEnabled = false;
            // When pop is false, an empty selection leaves the toolbar as it is.
            if (pop)
                this.BottomToolBar.IsVisible = false;
        }
    }

    private async void CheckBoxTapped(object sender, bool e)
    {
        // The checkbox value is ignored; the state is always rebuilt from the rows.
        SetButtonState(true);
    }

    public void SetLanguage()
    {
        this.Title = Options.Lang[L.STR_MENU_TQUEUE]; //전송목록
        this._startProcess.Text = Options.Lang[L.STR_TB_START]; //시작
        this._stopProcess.Text = Options.Lang[L.STR_TB_STOP]; //중지
        this._clear.Text = Options.Lang[L.DIALOG_HEADER_CLEAR_LIST]; //목록 비우기
        SetButtonState(false);
    }
    
    public async void OnMoreClicked(object? sender, EventArgs e)
    {
        var menuNames = new List<string>();
        var menuMap = new Dictionary<string, MenuItem>();

        // For example, three queued items with the manager active offer Stop and Clear, while an
        // idle manager offers Start and Clear, and an empty queue offers only Clear.
        if (TransferViewModel.Instance().QueueCount > 0)
        {
            if (TransferManager.Instance().IsActive)
            {
                var activeMenus = new List<MenuItem> { _stopProcess, _clear };
                foreach (var item in activeMenus)
                {
                    menuNames.Add(item.Text);
                    // Keyed by display text so the string returned by the sheet maps back to its
                    // item; if two items had the same text, the later one would win.
                    menuMap[item.Text] = item;
                }
            }
            else
            {
                var inactiveMenus = new List<MenuItem> { _startProcess, _clear };
                foreach (var item in inactiveMenus)
                {
                    menuNames.Add(item.Text);
                    menuMap[item.Text] = item;
                }
            }
        }
        else
        {
            var menus = new List<MenuItem> { _clear };
            foreach (var item in menus)
            {
                menuNames.Add(item.Text);
                menuMap[item.Text] = item;
            }
        }

        string action = await DisplayActionSheet(Options.Lang[L.STR_INIT_VIEW], Options.Lang[L.STR_INIT_CANCEL], null, menuNames.ToArray());
        // The sheet returns null when it is dismissed, so both that and the cancel label are
        // filtered out before the lookup.
        if (action != null && action != Options.Lang[L.STR_INIT_CANCEL] && menuMap.ContainsKey(action))
        {
            menuMap[action].Command?.Execute(menuMap[action].CommandParameter);
        }
    }

    private void StartProcess()
    {
        TransferManager.Instance().StartProcess();
    }

    private void StopProcess()
    {
        TransferManager.Instance().StopProcess(false);
    }

    private void Clear()
    {
        // Clearing goes through the manager, which stops transfers as well as removing every item.
        TransferManager.Instance().StopAndRemoveAll();
    }
}
