namespace ZalreBex.Desktop.Tests;
public class SmokeTests { [Fact] public void Builds() => Assert.Equal("ZalreBex Companion", ZalreBex.Desktop.Services.AppInfo.DisplayName); }
