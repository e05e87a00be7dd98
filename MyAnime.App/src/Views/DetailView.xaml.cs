/*
 * Code-behind for the detail view, which only loads its XAML component tree.
 */
using System.Windows;
using System.Windows.Controls;
using MyAnime.App.Services;
using MyAnime.App.ViewModels;

namespace MyAnime.App.Views;

public partial class DetailView
{
    public DetailView()
    {
        InitializeComponent();
    }
}
