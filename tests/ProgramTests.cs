using System.Runtime.InteropServices;
using Xunit;

namespace LanteVan.Tests;

public class CommandLineTests
{
    /// Runs the program's own entry point and returns its exit code and stderr.
    private static (int code, string error) Run(params string[] args)
    {
        var previous = Console.Error;
        var error = new StringWriter();
        Console.SetError(error);
        try
        {
            // The unboxing cast requires an int-returning Main; a void entry point returns null
            // and the cast throws.
            var code = (int)typeof(NativeMethods).Assembly.EntryPoint!.Invoke(null, new object[] { args })!;
            return (code, error.ToString());
        }
        finally
        {
            // Restoring stderr in finally keeps later tests from writing into this test's writer.
            Console.SetError(previous);
        }
    }

    [Fact]
    public void NoModeAndUnknownModeFail()
    {
        Assert.Equal((1, "usage: lantevan --focus | --inject ... | --frontmost" + Environment.NewLine), Run());
        Assert.Equal((1, "unknown mode: --paste" + Environment.NewLine), Run("--paste"));
    }

    [Fact]
    public void InjectFlagWithoutValueFails()
    {
        Assert.Equal((1, "--strategy requires a value" + Environment.NewLine), Run("--inject", "--strategy"));
        Assert.Equal((1, "--target-app requires a value" + Environment.NewLine), Run("--inject", "--target-app"));
    }
}

public class UrlRuleTests
{
    [Theory]
    [InlineData("example.com/path", true)]
    [InlineData("https://docs.example.org/a?b=c", true)]
    [InlineData("example.com/how to paste", false)]
    [InlineData("localhost:3000", false)]
    [InlineData("", false)]
    public void LooksLikeUrl(string value, bool expected)
    {
        Assert.Equal(expected, Program.LooksLikeUrl(value));
    }

    [Fact]
    public void HostOfDefaultsSchemeAndLowercases()
    {
        Assert.Equal("mail.example.com", Program.HostOf("Mail.Example.COM/inbox"));
        Assert.Equal("example.org", Program.HostOf("http://EXAMPLE.org:8080/x"));
        Assert.Null(Program.HostOf(null));
    }
}

public class InteropTests
{
    [Fact]
    public void InputHasWin32Size()
    {
        // Win32 INPUT is a 4-byte type field plus a union sized by MOUSEINPUT: 4+4 padding+32 = 40
        // on 64-bit, 4+24 = 28 on 32-bit. SendInput rejects a mismatched size.
        Assert.Equal(IntPtr.Size == 8 ? 40 : 28, Marshal.SizeOf(typeof(NativeMethods.INPUT)));
    }
}
