/*
 * Covers the phone book's sorted, duplicate-free storage, the number formatting applied while
 * typing, and the search by digits or description. Only the first test writes files, so only it
 * takes a new environment.
 */
using System.Linq;
using Xunit;

namespace ConnectIVRTester.Tests;

public class PhoneBookTests
{
    [Fact]
    public void NumbersAreKeptSortedSavedAndRemovedAndADuplicateIsRefused()
    {
        TestSetup.UseNewEnvironment();
        var book = PhoneBook.Load();
        // AddNumber returns false for a number already present. The reload order shows entries are
        // kept by number, not by when they were added.
        Assert.True(book.AddNumber("5559990000", "Later"));
        Assert.True(book.AddNumber("5551110000", "Earlier"));
        Assert.False(book.AddNumber("5559990000", "Again"));
        book.Save();

        var loaded = PhoneBook.Load();
        Assert.Equal(new[] { "5551110000", "5559990000" }, loaded.Entries.Select(e => e.Number));
        Assert.Equal("Later", loaded.Entries[1].Description);

        loaded.RemoveNumber("5551110000");
        loaded.Save();
        Assert.Equal("5559990000", Assert.Single(PhoneBook.Load().Entries).Number);
    }

    [Fact]
    public void NumbersAreFormattedAsTypedAndCutAtTenDigits()
    {
        // As NewPhoneNumberBox_TextChanged: digits of what is in the box, formatted again.
        string Typed(string text) => PhoneFormat.Format(PhoneFormat.ExtractDigits(text));
        Assert.Equal("", Typed(""));
        Assert.Equal("(55", Typed("55"));
        Assert.Equal("(555)12", Typed("(555)12"));
        Assert.Equal("(555)123-4", Typed("(555)1234"));
        Assert.Equal("(555)123-4567", Typed("(555)123-45678"));

        // From a label holding the number both raw and formatted, the digits are taken once: the
        // result is ten digits, not twenty.
        Assert.Equal("5551234567", PhoneFormat.ExtractPhoneDigits("5551234567 - (555)123-4567"));
        Assert.Equal("5551234567", PhoneFormat.ExtractPhoneDigits("(555)123-4567"));
    }

    [Fact]
    public void TheCallTargetFindsNumbersByTypedDigitsOrNicknameButNotByLettersAlone()
    {
        var book = new PhoneBook();
        book.AddNumber("5559876543", "Billing");
        book.AddNumber("5551234567", "Main Line");

        // The query (555)123 matches through its digits 555123, and BILL matches Billing
        // regardless of case. zzz has no digits and matches no description.
        Assert.Equal("5551234567", Assert.Single(book.SearchByNumberOrDescription("(555)123")).Number);
        Assert.Equal("5559876543", Assert.Single(book.SearchByNumberOrDescription("BILL")).Number);
        Assert.Empty(book.SearchByNumberOrDescription("zzz"));
    }
}
