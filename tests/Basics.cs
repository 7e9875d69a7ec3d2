using PriveRex.Ui;

namespace PriveRex.Tests;

public class Basics
{
    [Fact]
    public void ModsCountTakesTheRussianPluralForms()
    {
        string[] words = { "0 модов", "1 мод", "2 мода", "5 модов", "11 модов", "12 модов", "21 мод", "22 мода", "112 модов" };
        Assert.Equal(words, new[] { 0, 1, 2, 5, 11, 12, 21, 22, 112 }.Select(Localizer.ModsCount));
    }
}
