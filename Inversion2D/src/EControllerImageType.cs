/*
 * Controller image styles, with XB as zero and PS as one.
 */
using System.Xml.Serialization;
using GameWork;
using GameWork.Serialization;
using Microsoft.Xna.Framework;

namespace Inversion2D
{
    public enum EControllerImageType
    {
        XB = 0x0,
        PS = 0x1,
    };
}
