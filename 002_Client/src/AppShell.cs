/*
 * Shell whose content comes from its markup; the constructor only loads that component.
 */
namespace Client;

public partial class AppShell : Shell
{
	public AppShell()
	{
		InitializeComponent();
	}
}
