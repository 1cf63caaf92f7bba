/*
 * Wraps a RenderTarget2D created from a set of RenderTargetCreationParameters and keeps a static
 * registry of these objects, looked up by RenderTargetID. CreateRenderTarget rejects an ID that is
 * already in use, then builds the texture unless the target renders to the back buffer; the
 * texture is registered in GraphicsResourceManager under the target's name, so materials can bind
 * it as a named texture. DestroyRenderTarget finds the target by ID and accepts it only if all its
 * parameters match, then unregisters and disposes the texture and drops it from the registry. Each
 * created target must be destroyed this way, or the finalizer throws.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GameWork.Graphics
{
    public class RenderTargetObject
    {
        public readonly RenderTargetCreationParameters Parameters;
        /// <summary>
        /// Stays null for a target that renders to the back buffer, and becomes null again after
        /// Destroy.
        /// </summary>
        public RenderTarget2D Resource { get; private set; }

        public RenderTargetObject(GraphicsDevice device, 
                                  RenderTargetCreationParameters parameters)
        {
            this.Parameters = parameters;
            if (!parameters.bRenderToBackBuffer)
            {
                CreateTexture(device);
            }
        }

        private void CreateTexture(GraphicsDevice device)
        {
            Console.WriteLine("Creating render target texture " + Parameters.Name);
            Vector2 windowDims = GraphicsHelpers.GetWindowDimensions();
            // A resolution of 0 means "match the window", e.g. ResolutionX 0 in a 1280-wide window
            // gives a width of 1280, while a nonzero value is used as it is.
            int targetWidth  = (Parameters.ResolutionX != 0) ? Parameters.ResolutionX : (int)windowDims.X;
            int targetHeight = (Parameters.ResolutionY != 0) ? Parameters.ResolutionY : (int)windowDims.Y;
            Resource = new RenderTarget2D(device,
                                          targetWidth, 
                                          targetHeight,
                                          false, // should mipmap
                                          Parameters.Format,
                                          DepthFormat.Depth24Stencil8,
                                          Parameters.SampleCount,
                                          RenderTargetUsage.DiscardContents);
            // Registering under Parameters.Name is what lets a Material texture parameter that
            // holds this name find the render target when it draws.
            GraphicsResourceManager<Texture2D>.Set(Parameters.Name, Resource);
        }        

        public void Destroy()
        {
            Console.WriteLine("Destroying render target " + Parameters.Name);
            // The name is unregistered even for a back-buffer target that has no texture, and
            // before disposal, so later lookups get null instead of a disposed texture.
            GraphicsResourceManager<Texture2D>.Set(Parameters.Name, null);
            if (Resource != null)
            {
                Console.WriteLine("\tDisposing render target " + Parameters.Name);
                Resource.Dispose();
            }                
            Resource = null;
        }

        /// <summary>
        /// Throws on the finalizer thread when Destroy was skipped, so a leaked surface fails
        /// loudly instead of silently. Not at process exit, where Mono also finalizes the targets
        /// the registry still holds.
        /// </summary>
        ~RenderTargetObject()
        {
            if (Resource != null && !Environment.HasShutdownStarted)
            {
                throw new Exception("RenderTargetObject garbage collected without being destroyed first.\n\r " + Parameters);
            }
        }

        /// <summary>
        /// Holds every target created and not yet destroyed; IDs are unique among them, but names
        /// are not checked.
        /// </summary>
        private static DynamicArray<RenderTargetObject> RenderTargets = new DynamicArray<RenderTargetObject>();

        public static void CreateRenderTarget(GraphicsDevice device,
                                              RenderTargetCreationParameters parameters)
        {
            // Duplicates are checked by ID only, and the exception names both targets so the clash
            // is easy to trace.
            RenderTargetObject objectToCheck = RenderTargetObject.GetRenderTarget(parameters.RenderTargetID);
            if (objectToCheck != null)
            {
                throw new Exception("Tried to add render target " + parameters.Name +
                                    " with ID " + parameters.RenderTargetID +
                                    " when render target " + objectToCheck.Parameters.Name +
                                    " already uses that ID");
            }
            RenderTargetObject newTarget = new RenderTargetObject(device, parameters);
            RenderTargets.Add(newTarget);
        }

        public static void DestroyRenderTarget(RenderTargetCreationParameters parameters)
        {
            // The target is found by ID, but it is only destroyed if its full parameters are equal
            // to the ones given; on a mismatch it throws and nothing is disposed or removed.
            int targetIndex = FindRenderTargetIndex(parameters.RenderTargetID);
            if (-1 == targetIndex)
            {
                throw new Exception("Tried to destroy render target that does not exist.\n\r " + parameters);
            }
            else
            {
                RenderTargetObject renderTarget = RenderTargets[targetIndex];
                if (renderTarget != null)
                {
                    RenderTargetCreationParameters renderTargetParams = renderTarget.Parameters;
                    if (renderTargetParams.Equals(parameters))
                    {
                        renderTarget.Destroy();
                        RenderTargets.Remove(targetIndex);
                    }
                    else
                    {
                        throw new Exception("Parameters mismatch when deleting render target.\n\r"
                            + parameters + "\n\r != \n\r" + renderTarget.Parameters);
                    }
                } // end if (renderTarget != null)
            }
        }

        /// <summary>
        /// Same ID search as GetRenderTarget, but returns the position (-1 when absent) so that
        /// DestroyRenderTarget can remove the entry by index.
        /// </summary>
        private static int FindRenderTargetIndex(int id)
        {

            for (int i = 0; i < RenderTargets.Count; ++i)
            {
                if (id == RenderTargets[i].Parameters.RenderTargetID)
                {
                    return i;
                }
            }
            return -1; // couldn't find it
        }

        /// <summary>
        /// Returns null for an unknown ID without logging; use this form when a missing target is
        /// expected.
        /// </summary>
        public static RenderTargetObject GetRenderTarget(int id)
        {
            for (int i = 0; i < RenderTargets.Count; ++i)
            {
                if (id == RenderTargets[i].Parameters.RenderTargetID)
                {
                    return RenderTargets[i];
                }
            }
            return null; // couldn't find it
        }

        /// <summary>
        /// Same lookup by the proxy's ID, but a miss is logged as a failure, with the proxy's name,
        /// before null is returned.
        /// </summary>
        public static RenderTargetObject GetRenderTarget(RenderTargetControlProxy proxy)
        {
            int idToFind = proxy.Parameters.RenderTargetID;
            for (int i = 0; i < RenderTargets.Count; ++i)
            {
                if (idToFind == RenderTargets[i].Parameters.RenderTargetID)
                {
                    return RenderTargets[i];
                }
            }
            Logger.LogFailure("Could not find render target with name " + proxy.Parameters.Name, false);
            return null;
        }
    }
}
