/*
 * Window whose code only loads its XAML layout and holds no logic of its own.
 */
using System.Windows;

namespace VideoLoopCutter;

public partial class HelpWindow : Window
{
    public HelpWindow()
    {
        InitializeComponent();
    }
}
