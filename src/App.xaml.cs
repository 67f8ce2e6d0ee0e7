using System.Windows;

namespace XboxOneRemotePower {
    public partial class App : Application {
    }
}
