// Stand-in for WPF under Mono (see PresentationFramework.csproj): types without behaviour, for class loading only.
namespace System.Windows
{
    public class Window { }
}

namespace System.Windows.Controls
{
    public class UserControl { }
}
