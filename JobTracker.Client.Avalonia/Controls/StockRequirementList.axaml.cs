/*
 * Code-behind for an items list that loads its paired XAML markup and is styled as a plain
 * ItemsControl.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Controls.Templates;
using Avalonia.Controls.Presenters;
using Avalonia.Layout;


#pragma warning disable CS0169, CS0414, CS0649
#nullable enable
namespace JobTracker.Client.Avalonia.Controls
{
    /// <summary>
    /// Sale line stock requirements.
    /// </summary>
    public partial class StockRequirementList : ItemsControl
    {
        /// <summary>
        /// Themes pick styles by this key, so without it the ItemsControl template would not apply
        /// to this derived type.
        /// </summary>
        protected override Type StyleKeyOverride => typeof(ItemsControl);

        public StockRequirementList()
        {
            // Loads the control's markup; it must run before the control is used.
            InitializeComponent();
        }
    }
}
