// Stand-in for the Liquid control library's Dialog, which can't be had here: a titled content
// control with buttons; a click on a created button closes it and raises Closed with that tag.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Liquid
{
    public enum DialogButtons { Ok }

    public class DialogEventArgs : EventArgs
    {
        public object Tag { get; private set; }

        public DialogEventArgs(object tag)
        {
            Tag = tag;
        }
    }

    public delegate void DialogEventHandler(object sender, DialogEventArgs e);

    public class Dialog : ContentControl
    {
        public string Title { get; set; }
        public bool IsOpen { get; private set; }
        public List<Button> Buttons { get; private set; } = new List<Button>();

        public event DialogEventHandler Closed;

        public Button CreateButton(DialogButtons id, object content, string tag)
        {
            Button button = new Button() { Content = content, Tag = tag };
            button.Click += delegate
            {
                Close();
                if (Closed != null) Closed(this, new DialogEventArgs(tag));
            };
            Buttons.Add(button);
            return button;
        }

        public void DeleteButtons()
        {
            Buttons.Clear();
        }

        public void ShowAsModal()
        {
            IsOpen = true;
        }

        public void Close()
        {
            IsOpen = false;
        }
    }
}

namespace Liquid.Popup
{
    /// <summary>Imported by the game's files; nothing of it is used.</summary>
    public class PopupNamespace { }
}
