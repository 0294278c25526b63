using Xunit;

namespace DotaHero.Tests;

public class Placeholder { [Fact] public void Builds() => Assert.True(true); }
