/*
 * Pairs a short-term goal kind with an object reference and a 3D point.
 */
using System;
using GameWork.Serialization;
using GameWork;
using Microsoft.Xna.Framework;

namespace Inversion2D
{
    public struct ShortTermGoalData
    {
        public EShortTermGoal Goal;
        public ObjectNetIDReference Object;
        public Vector3 Point;
    }
}
