/*
 * Checks that GenerateFlattenedFrame, fed the keyframe a GameStateObject generates, carries the
 * value of its single [NetTransmit] field.
 */
using Microsoft.Xna.Framework;
using Xunit;

namespace GameWork.Tests
{
    public class GameStateObjectTests
    {
        class NetObject : GameStateObject
        {
            [NetTransmit]
            public int Health = 7;

            public NetObject(short owningClient) : base(owningClient) { }

            public override float GetOutgoingNetPriority(Vector3 PointOfReference) { return 0; }
        }

        [Fact]
        public void FlattenedFrameHoldsTheRecordedFieldValues()
        {
            // A throwaway object on client -1 runs PopulateNetFields and is destroyed before the
            // measured object is made.
            NetObject fieldFinder = new NetObject(-1);
            fieldFinder.PopulateNetFields();
            fieldFinder.Destroy();
            NetObject obj = new NetObject(0);
            GameStateObjectEntry entry = GameStateObject.ObjectsHash.Find((uint)obj.NetID);

            entry.GenerateFlattenedFrame(obj.GenerateNetFieldsKeyframe(new GameTime()));

            // Health is the only [NetTransmit] field, so it is entry 0 and holds its initial 7.
            Assert.Equal(7, entry.FlattenedFrame.UpdatedFields[0].Data);
            obj.Destroy();
        }
    }
}
