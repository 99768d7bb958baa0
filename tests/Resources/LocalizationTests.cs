/*
 * Each test loads its own pack into LangManager first and then reads it back through Tr.T,
 * LangManager.Get or OperatorErrorText, so no test depends on a pack another test left loaded.
 */
using System.IO;
using TELVIBEX.Resources.Localization;
using Xunit;

namespace TELVIBEX.Tests.Resources;

// One class: LangManager holds one active pack for the whole process.
public class LocalizationTests
{
    [Fact]
    public void TextComesFromThePackAndAMissReturnsTheKey()
    {
        // The pack holds a backslash followed by n, which lookup turns into a real newline, as the
        // second assertion checks.
        LangManager.LoadFromString("MW_BoardLabel=Board\nEscaped=a\\nb", "Enu");
        Assert.Equal("Board", Tr.T("MW_BoardLabel"));
        Assert.Equal("a\nb", Tr.T("Escaped"));
        // No text of the first commit is embedded: the neutral resource misses and the key comes back.
        Assert.Equal("Not_In_Any_Pack", Tr.T("Not_In_Any_Pack"));
        Assert.Null(Strings.MW_AllBoards);
    }

    [Fact]
    public void PackParsingFollowsItsRules()
    {
        LangManager.LoadFromString(
            "# DisplayName = Test\n[Main]\n; note\nA = first\nLong=line one\n\tline two\r\nA=second\n=orphan\nB=b\n\nC=c");
        // Of the two A lines the later one wins, and spaces around the equals sign are trimmed.
        // The tab-indented line continues Long after a newline, the CRLF ending is accepted, and
        // the line with no key is dropped.
        Assert.Equal("second", LangManager.Get("A"));
        Assert.Equal("line one\nline two", LangManager.Get("Long"));
        Assert.Equal("b", LangManager.Get("B"));
        // "[Main]" is not stored as a key, so lookup misses and returns the key itself.
        Assert.Equal("[Main]", LangManager.Get("[Main]"));
        Assert.Equal("c", LangManager.Get("C"));
    }

    [Fact]
    public void OperatorMessageUsesThePackAndFallsBackToTheGenericText()
    {
        LangManager.LoadFromString("OperatorError_Connection=Controller lost\nOperatorError_FileError=File busy");
        Assert.Equal("Controller lost", OperatorErrorText.Format(new IOException("CC3D USB EP6 read failed")));
        Assert.Equal("File busy", OperatorErrorText.Format(new IOException("disk full")));
        // With an empty pack no OperatorError key exists, so Format falls back to a generic text
        // it finds elsewhere, and a connection failure gets that same text.
        LangManager.LoadFromString("");
        string generic = OperatorErrorText.Format(null);
        Assert.False(string.IsNullOrWhiteSpace(generic));
        Assert.Equal(generic, OperatorErrorText.Format(new IOException("CC3D USB EP6 read failed")));
        // The explicit fallback text is what comes back, and the exception's own message is not
        // shown.
        Assert.Equal("Keep it plain", OperatorErrorText.Format(new InvalidOperationException("x at Foo.Bar()"), "Keep it plain"));
    }

    [Fact]
    public void TechnicalDetailNeverReachesTheScreen()
    {
        LangManager.LoadFromString("OperatorError_Generic=Something went wrong");
        Assert.Equal("Door open", OperatorErrorText.ForDisplay("Door open"));
        string shown = OperatorErrorText.ForDisplay("System.NullReferenceException at TELVIBEX.Core.Doc.Save()");
        Assert.DoesNotContain("Exception", shown);
        Assert.DoesNotContain("TELVIBEX.", shown);
    }
}
