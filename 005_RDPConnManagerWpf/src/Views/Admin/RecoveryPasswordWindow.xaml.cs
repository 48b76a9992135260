/*
 * Dialog that collects a recovery password and its repetition. The values live in the bound view
 * model, and Password and Repeat read them back from it. The password field gets focus once the
 * window loads.
 */
using System.Windows;
using System.Windows.Controls;
using RDPConnManager.Wpf.ViewModels.Admin;

#pragma warning disable CS1591

namespace RDPConnManager.Wpf.Views.Admin;

/// <summary>Okno ustawienia hasła odzyskiwania i jego powtórzenia.</summary>
public partial class RecoveryPasswordWindow : Window
{
	private readonly RecoveryPasswordViewModel _vm;
	/// <summary>Hasło odzyskiwania.</summary>
	public string Password => _vm.Password;
	/// <summary>Powtórzone hasło odzyskiwania.</summary>
	public string Repeat => _vm.Repeat;

	public RecoveryPasswordWindow(bool replace)
	{
		InitializeComponent();
		_vm = Services.ViewBinding.Bind(this, new RecoveryPasswordViewModel(replace));
		Loaded += (_, _) => PasswordBox.Focus();
	}
}
