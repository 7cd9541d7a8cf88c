/*
 * Declares a view that carries a document Uri and a Loading flag as bindable properties, plus a
 * plain IsLocal flag and a Finished handler.
 */
using System;

using Microsoft.Maui.Controls;

namespace FTPRushMaui.Views
{
    public class DocumentWebView : View
    {
        public static readonly BindableProperty UriProperty =
            BindableProperty.Create("Uri", typeof(string), typeof(DocumentWebView), null);


        public string Uri
        {
            get { return (string)GetValue(UriProperty); }
            set { SetValue(UriProperty, value); }
        }

        public static readonly BindableProperty LoadingProperty =
BindableProperty.Create("Loading", typeof(bool), typeof(DocumentWebView), true);

        public bool Loading
        {
            get { return (bool)GetValue(LoadingProperty); }
            set { SetValue(LoadingProperty, value); }
        }
        

        public bool IsLocal { get; set; } = false;

        /// <summary>
        /// Finished is a public delegate field, not an event, so any holder can replace or invoke
        /// it.
        /// </summary>
        public EventHandler<EventArgs> Finished;
    }
}
