using System.Windows;

namespace MathPractice
{
    public partial class App : Application
    {
    }
}
