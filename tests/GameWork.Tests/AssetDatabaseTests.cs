using Xunit;

namespace GameWork.Tests
{
    public class AssetDatabaseTests
    {
        class TestAsset : GameAsset
        {
            public override void ClearReferences() { }
        }

        [Fact]
        public void ReleasingAnArrayReleasesTheAssetsItHeld()
        {
            TestAsset child = new TestAsset();
            child.AssetPath = "AssetDatabaseTests/Child";
            GameAssetArray<TestAsset> array = new GameAssetArray<TestAsset>(1);
            array.AssetPath = "AssetDatabaseTests/Array";
            array.Assets[0].Asset = child;
            AssetReference<GameAssetArray<TestAsset>> reference = new AssetReference<GameAssetArray<TestAsset>>(array);

            reference.Asset = null;

            Assert.Null(AssetDatabase.GetAsset("AssetDatabaseTests/Array"));
            Assert.Null(AssetDatabase.GetAsset("AssetDatabaseTests/Child"));
        }
    }
}
