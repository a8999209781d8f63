// Stand-in for RedistChecker.exe, the simulator's own native test program that DependencyCheck
// starts by bare name. The real one can't be had here; this one only starts and exits with 0, as
// the real one does when its runtime libraries load.
namespace RedistChecker
{
    class Program
    {
        static int Main()
        {
            return 0;
        }
    }
}
