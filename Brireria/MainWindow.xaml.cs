using System.Windows;
using Brireria.Base.FrameRouter.Navigation;
using Brireria.Base.FrameRouter.Views;

namespace Brireria;

public partial class MainWindow : Window
{
    public const string HomeRoute = "home";

    private readonly NavigationRouter _router;

    public MainWindow()
    {
        InitializeComponent();
        _router = new NavigationRouter(MainFrame);
        _router.RegisterRoute(HomeRoute, typeof(RouterPage));
        _router.SetHomeRoute(HomeRoute);
        Closed += (_, _) => _router.Dispose();
    }
}
