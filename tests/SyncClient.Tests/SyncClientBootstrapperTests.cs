/*
 * Tests how the bootstrapper picks a configuration file from the command-line arguments. Each test
 * runs inside a fresh temporary folder, which the constructor makes the working folder and Dispose
 * restores and deletes.
 */
using Xunit;

// Changes the working folder, so it must not run beside other tests that read it.
[Collection("Working folder")]
public class SyncClientBootstrapperTests : IDisposable
{
    private readonly string _originalFolder = Directory.GetCurrentDirectory();
    private readonly string _folder = Directory.CreateTempSubdirectory("bootstrap").FullName;

    public SyncClientBootstrapperTests() => Directory.SetCurrentDirectory(_folder);

    public void Dispose()
    {
        Directory.SetCurrentDirectory(_originalFolder);
        Directory.Delete(_folder, true);
    }

    [Fact]
    public void A_second_argument_names_a_file_in_the_configuration_folder()
    {
        // With two arguments, the second is joined to the fixed configurations folder, and the
        // working folder plays no part.
        Assert.Equal(Path.Combine(@"C:\Sync\Configurations\", "shop.json"),
            SyncClientBootstrapper.ResolveConfigurationPath(["SyncOutPos", "shop.json"]));
    }

    [Fact]
    public void One_argument_takes_the_working_folder_file_before_the_program_folder_file()
    {
        // The fresh working folder has no appsettings.json yet, so the program folder's file is
        // expected. Once one is written into the working folder, that file is chosen instead.
        Assert.Equal(Path.Combine(AppContext.BaseDirectory, "appsettings.json"),
            SyncClientBootstrapper.ResolveConfigurationPath(["SyncOutPos"]));

        File.WriteAllText(Path.Combine(_folder, "appsettings.json"), "{}");
        Assert.Equal(Path.Combine(Directory.GetCurrentDirectory(), "appsettings.json"),
            SyncClientBootstrapper.ResolveConfigurationPath(["SyncOutPos"]));
    }
}
