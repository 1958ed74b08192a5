using UnityEngine;
using Xunit;

public class SmokeTest
{
    [Fact]
    public void AddCoinsReachesSharedUi()
    {
        World.Load();
        DataManager.Instance.AddCoins(5);
        Assert.Equal("2005", World.Text("CoinsText"));
    }
}
