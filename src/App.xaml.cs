/*
 * The application; AppBootstrapper, one of its resources, starts the program.
 */
using System.Windows;

namespace ZALNEVEL
{
    public partial class App : Application
    {
    }
}
