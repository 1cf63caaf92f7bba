/*
 * Tests AssetDatabase bookkeeping through AssetReference. Dropping the last reference to a
 * GameAssetArray must remove both the array and the asset stored in it from the path lookup. A
 * call rejected with ArgumentNullException must not leave GetAsset, or a later reference to the
 * same asset, unusable.
 */
using System;
using System.Threading.Tasks;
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

            // Clearing the only reference is what should free the array and, through it, the child
            // asset.
            reference.Asset = null;

            Assert.Null(AssetDatabase.GetAsset("AssetDatabaseTests/Array"));
            Assert.Null(AssetDatabase.GetAsset("AssetDatabaseTests/Child"));
        }

        [Fact]
        public void AFailedCallLeavesTheDatabaseAndTheAssetUsable()
        {
            TestAsset unnamed = new TestAsset();
            unnamed.AssetPath = null;

            Assert.Throws<ArgumentNullException>(() => AssetDatabase.GetAsset(null));
            Assert.Null(AssetDatabase.GetAsset("AssetDatabaseTests/Missing"));
            Assert.Throws<ArgumentNullException>(() => new AssetReference<TestAsset>(unnamed));
            // Runs on a task with a ten-second wait, so a second construction that never returns
            // fails the test instead of hanging it.
            Task reference = Task.Run(() => new AssetReference<TestAsset>(unnamed));
            Assert.True(reference.Wait(10000), "a second reference to the asset did not return");
        }
    }
}
