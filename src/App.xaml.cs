using System.Windows;

namespace HappyTyping
{
    public partial class App : Application
    {
    }
}
