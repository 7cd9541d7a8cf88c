/*
 * Runs the server list page: it shows saved servers, logs in to the one tapped, and lets the user
 * select servers to delete or edit through a bottom toolbar. The page makes its own view model and
 * sets it as the binding context. The App fills the list and saves it, and every handler reads it
 * back through GetViewModel. SetButtonState is the single place that turns the current selection
 * count into button labels, enabled states and toolbar visibility. The _inProcess flag keeps a
 * second tap from starting another login or popup while one is still being awaited.
 */
using System;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

using FTPRushCore;
using FTPRushCore.Settings;
using FTPRushCore.Models;

using FTPRushMaui.ViewModels;

using static FTPRushCore.Settings.Options;
using static FTPRushMaui.ViewModels.ServersViewModel;

using RGPopup.Maui.Extensions;
using RGPopup.Maui.Pages;

namespace FTPRushMaui.Views {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ServersPage : ContentPage {

        /// <summary>
        /// Set before each awaited login or popup and cleared after it, so taps that arrive in
        /// between are ignored.
        /// </summary>
        private bool _inProcess = false;
        private MenuItem _menuEdit = new MenuItem();
        private MenuItem _menuDelete = new MenuItem();

        private ServersViewModel _viewModel = new ServersViewModel();

        public ServersPage() {

            InitializeComponent();

            // This must come before LoadServerItems and SetButtonState, since both reach the view
            // model through BindingContext.
            BindingContext = _viewModel;

            LoadServerItems();
            SetLanguage();

            // Passing true hides the toolbar when nothing is selected; the call inside SetLanguage
            // passes false and leaves it as it is.
            SetButtonState(true);

        }

        public void LoadServerItems() {
            (Application.Current as App).LoadServerItems(_viewModel);
        }


        private async void OnItemClicked(object sender, EventArgs args) {

            // The sender is the item template's Grid, whose BindingContext is the tapped Server.
            Server selected = (sender as Grid).BindingContext as Server;

            //在一些特別情況，Toolbar會顯示出來(點了EDIT；或按Retry之類的放大FTP畫面)
            if (IsToolbarVisible()) {
                // While the toolbar is shown, a tap toggles selection instead of logging in;
                // clearing the last selection then hides the toolbar through pop = true.
                selected.IsSelected = !selected.IsSelected;
                SetButtonState(true);
                return;
            }

            //如果在button切換時又點，就會發生"雙殺"error，因此設置 _inProcess flag
            if (_inProcess)
                return;

            _inProcess = true;

            await App.LoginServer(selected);

            _inProcess = false;

        }

        public async void OnAddButtonClicked(object sender, EventArgs args) {

            if (_inProcess)
                return;
            _inProcess = true;

            // Passes null as the server, where Edit passes the selected one.
            await Navigation.PushPopupAsync(new ServerDetailsPage(GetViewModel(), null), true);

            _inProcess = false;
        }

        public async void OnButtonClicked(object sender, EventArgs args) {

            Button button = (Button)sender;

            if (button == Button_Select) {
                // The label reads Select unless every item is selected, so this button either
                // selects all or clears all.
                if (button.Text == Lang[L.Select]) {
                    foreach (Server server in GetViewModel().Items) {
                        server.IsSelected = true;
                    }
                }
                else {
                    foreach (Server server in GetViewModel().Items) {
                        server.IsSelected = false;
                    }
                }
                // False keeps the toolbar visible even after clearing all, so the user can keep
                // choosing.
                SetButtonState(false);
                return;
            }

            if (button == Button_Delete) {

                // Every selected server is removed, then the shortened list is saved through the
                // App.
                foreach (Server server in GetViewModel().GetSelectedItems()) {
                    if (server.IsSelected) {
                        GetViewModel().DeleteItem(server);
                    }
                }

                //刪了記得存下來
                await (Application.Current as App).SaveServerItems(GetViewModel());
            }

            if (button == Button_Edit) {

                // Edit is enabled only with exactly one selection, so this normally opens one
                // popup; the server is deselected before it opens.
                foreach (Server server in GetViewModel().GetSelectedItems()) {

                    server.IsSelected = false;

                    if (_inProcess)
                        continue;
                    await Navigation.PushPopupAsync(new ServerDetailsPage(GetViewModel(), server), true);

                    //不需要用_inProcess控制
                }
            }

            if (button == Button_Cancel) {
                foreach (Server server in GetViewModel().Items) {
                    server.IsSelected = false;
                }
            }

            // Delete, Edit and Cancel all end here, clearing every selection and hiding the
            // toolbar.
            HideToolbar();

        }

        public bool IsToolbarVisible() {
            return BottomToolBar.IsVisible;
        }

        public void HideToolbar() {
            foreach (Server server in GetViewModel().Items) {
                server.IsSelected = false;
            }
            BottomToolBar.IsVisible = false;
        }


        private async void CheckBoxTapped(object sender, bool e) {
            SetButtonState(true);
        }

        public ServersViewModel GetViewModel() {
            return BindingContext as ServersViewModel;
        }


        /// <summary>
        /// Returning false leaves the back press unhandled, so default navigation goes ahead.
        /// </summary>
        protected override bool OnBackButtonPressed() {
            return false;
        }


        /* *************** *
         * here lies layout
         * *************** */

        public void SetLanguage() {
            Title = Lang[L.ServerManager];
            SetButtonState(false);
        }

        private int GetSelectedCount() {
            return GetViewModel().GetSelectedItems().Count;
        }


        /// <summary>
        /// 根據下方工具列的狀態，設置各按鍵的狀態
        /// </summary>
        public void SetButtonState(bool pop) {

            // Labels are reset on every call; SetLanguage calls it, so a language change shows at
            // once.
            Button_Delete.Text = Lang[L.DeleteL];
            Button_Cancel.Text = Lang[L.CancelL];
            Button_Edit.Text = Lang[L.EditL];

            // Example: with 3 items and 1 selected, the button shows Select, Delete and Edit are
            // on and the toolbar is shown; with 3 selected, it shows DeSelect and Edit is off.
            int selectCount = GetSelectedCount();

            //如果選中數量等於Items數量，那麼全選按鈕就會變成DeSelect
            if (selectCount == GetViewModel().Items.Count) {
                Button_Select.ImageSource = "unselect_all.png";
                Button_Select.Text = Lang[L.DeSelect];
            }
            else {
                Button_Select.ImageSource = "select_all.png";
                Button_Select.Text = Lang[L.Select];
            }

            // Select >= 1，Delete啟動
            // Select 1，Edit啟動

            if (selectCount >= 1) {

                //啟動刪除
                Button_Delete.IsEnabled = true;

                //關掉修改
                Button_Edit.IsEnabled = false;

                //開Toolbar
                BottomToolBar.IsVisible = true;

                // Edit was turned off just above and comes back only for a single selection.
                if (selectCount == 1) {
                    Button_Edit.IsEnabled = true;
                }

            }
            else {
                Button_Delete.IsEnabled = false;
                Button_Edit.IsEnabled = false;

                //關Toolbar
                if (pop)
                    BottomToolBar.IsVisible = false;
            }

        }


    }






}
