// Stand-in for the standalone installer: writes the arguments it was started with, one a line,
// to the file that INSTALLER_ARGUMENTS_FILE names.
class Installer
{
    static void Main(string[] args)
    {
        System.IO.File.WriteAllLines(System.Environment.GetEnvironmentVariable("INSTALLER_ARGUMENTS_FILE"), args);
    }
}
