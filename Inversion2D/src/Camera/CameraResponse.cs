namespace Inversion2D.Camera
{
    /// <summary>
    /// A CameraResponse is a subcomponent of a CameraStyle. It specifies a single camera movement and how it
    /// is initialized and updated in response to a specific event, such as colliding with a wall.
    /// </summary>
    public class CameraResponse
    {
        // Describes the trigger for this camera movement, such as OnWallBounce.
        public string Event;
        // Whether or not this camera movement's initialize function is run when its event is triggered.
        // Can be set to false if this camera movement should stack with a previously run camera movement.
        public bool bActivate = true;

        /// <summary>
        /// The movement that runs when Event fires.
        /// </summary>
        public CameraBehavior Behavior;

        /// <summary>
        /// Performs any subclass specific initialization for this response (if any).
        /// </summary>
        /// <param name="camera">The GameCamera whose CameraStyle we're initializing.</param>
        /// <param name="cameraStyle">The CameraStyle who is initializing us.</param>
        /// <param name="controller">The player that currently controls this camera.</param>
        public virtual void OnActivate(GameWork.Graphics.CameraControlProxy camera, CameraStyle cameraStyle, FighterController controller) { }
    }
}
