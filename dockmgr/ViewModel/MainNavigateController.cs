/*
 * A singleton that owns the navigation frame. It pairs each Page with its view model under the int
 * value of the view model's PageStatus, navigates between them, and passes refresh calls to every
 * view model. SetFrame must run first: it fills both dictionaries, sets the main window's view
 * model and subscribes to system preference changes. NavigateTo, RefreshUI and
 * GetCurrentPageViewModel all depend on that state. A theme or high-contrast change swaps the
 * colour dictionary and refreshes the UI, and a locale change resets the UI language.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Security.Permissions;
using System.Windows;
using System.Windows.Controls;
using DockManger.Data;
using DockManger.DealHelper;
using DockManger.Model;
using DockManger.ProxyData;
using DockManger.View.Pages;
using Microsoft.Win32;

namespace DockManger.ViewModel
{

    internal class MainNavigateController: IModelUIRefresh
    {
        private static MainNavigateController instance = null;
        public static MainNavigateController Instance
        {
            get
            {
                if (instance == null)
                {
                    // Both dictionaries are created together with the instance, so AddPage can be
                    // called straight after first access.
                    instance = new MainNavigateController();
                    instance.Pages = new Dictionary<int,Page>();
                    instance.viewModels = new Dictionary<int ,PageBaseViewModel> ();
				}

				return instance;
            }
        }

        public void FreshOldDockData(DockDeviceInDockDetection message)
        {
            foreach (var item in viewModels.Values)
            {
                // The same message, including null, goes to every registered view model, and each
                // handles it itself.
                item.RefreshOldData(message);
            }
           
        }
        // 设置Frame
        public void SetFrame(Frame frame)
        {

            this.NavigateFrame = frame;
            // The frame must already be inside a window, because that window's DataContext is set
            // below.
            var window = Window.GetWindow(frame);
            //默认显示
			_pageName = PageEnumStatus.No_Device_Connected;
            // AddPage keys each page by its view model's PageStatus, so a second SetFrame call
            // keeps the pages added first.
            this.AddPage(new No_Device_ConnectedPage(), new No_Device_ConnectedPageViewModel());
            this.AddPage(new Firmware_UpdatePage(), new FirmwareUpdatePageViewModel());
            this.AddPage( new ProvisioningPage(), new ProvisioningPageViewModel());
            this.AddPage(new AboutPage(), new AboutPageViewModel());
            mainWindowViewModel = new MainWindowViewModel();
            window.DataContext = mainWindowViewModel;
            this.NavigateFrame.Navigate(Pages[(int)_pageName]);

            // 关联系统

            SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;


        }

        private void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
        {
            if (e.Category == UserPreferenceCategory.VisualStyle)
            {
                // The preference event may arrive off the UI thread, so the resource swap is
                // queued on the dispatcher.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // 恢复渲染

                    Application.Current.Resources.BeginInit();
                    // The high-contrast file name also contains "DictionaryColors.xaml", so the
                    // search below finds whichever colour dictionary is loaded at that moment.
                    int index = 0;


                    // 找到主题的Dictionary的索引
                    foreach (ResourceDictionary dictionary in Application.Current.Resources.MergedDictionaries)
                    {
                        if (dictionary.Source.LocalPath.Contains("DictionaryColors.xaml"))
                        {
                            break;
                        }
                        index++;
                    }
                    // 移除原来的黑白主题，那规定高对比度主题用到的，不是在应用Merged中
				

					Application.Current.Resources.MergedDictionaries.RemoveAt(index);
                    // The replacement is inserted at the same index, so merge order and lookup
                    // precedence stay as before.
                    if (SystemParameters.HighContrast==true)
                    {
                        Application.Current.Resources.MergedDictionaries.Insert(index, new ResourceDictionary() { Source = new Uri("pack://application:,,,/dockmgr;component/View/Resource/HighContratDictionaryColors.xaml") });
                    }
                    else
                    {
                        Application.Current.Resources.MergedDictionaries.Insert(index, new ResourceDictionary() { Source = new Uri("pack://application:,,,/dockmgr;component/View/Resource/DictionaryColors.xaml") });
                    }

                    // EndInit runs before RefreshUI so the view models refresh against the new
                    // resources.
                    Application.Current.Resources.EndInit();

					//刷新UI
					this.RefreshUI();


				}));
            }
            else if (e.Category== UserPreferenceCategory.Locale)
            {
                // Only the VisualStyle and Locale categories are handled; others are ignored.
                LanguageHelper.ReSetUserDefaultUILanguage();
            }
        }


        // 添加页面
        public void AddPage(Page page, PageBaseViewModel observable)
        {
            // DataContext is set even when the page is skipped because its status is already
            // registered.
            page.DataContext = observable;
            var status =  (int)observable.PageStatus;
            if (!Pages.ContainsKey(status))
            {
                Pages.Add(status, page);
                viewModels.Add(status, observable);
			}
        }
        // 设置到某个页面
        public PageBaseViewModel GetCurrentPageViewModel() => viewModels[(int)_pageName];
        public IEnumerable<PageBaseViewModel> PageViewModels => viewModels.Values;
        /// <summary>
        /// Unknown pages and the current page do nothing. Navigation is queued on the dispatcher,
        /// but _pageName changes at once, so a repeated call before the queued navigation runs is
        /// ignored.
        /// </summary>
        public void NavigateTo(PageEnumStatus pageName)
        {
            int index = (int)pageName;
            if (Pages.ContainsKey(index)&&_pageName!=pageName)
            {
                 Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                 {
                    this.NavigateFrame.Navigate(Pages[index]);
                 }));

                 _pageName = pageName;
            }

        }

		/// <summary>
		/// Refreshes every view model and the main window model, then navigates to the current page
		/// again so it shows the refreshed data. NavigateFrame is used directly, so SetFrame must
		/// have run.
		/// </summary>
		public void RefreshUI()
		{
            foreach (var item in viewModels.Values)
            {
                item.RefreshUI();
            }
            mainWindowViewModel?.RefreshUI();
            this.NavigateFrame.Navigate(Pages[(int)_pageName]);

		}
        private MainWindowViewModel mainWindowViewModel;
        private Frame NavigateFrame;

        private Dictionary<int ,Page> Pages;
        private Dictionary<int, PageBaseViewModel> viewModels;
        private PageEnumStatus _pageName;

       
    }
}
