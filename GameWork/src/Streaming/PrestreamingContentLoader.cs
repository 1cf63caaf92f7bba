using System;
using System.Xml.Serialization;

using BmFont;

using GameWork.Graphics;

using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Media; // use of Song 

namespace GameWork.Streaming
{
	public abstract class PrestreamingContentLoader : IContentLoader
	{
		// The actual content manager
		public readonly PrestreamingContentManager Content;

		public PrestreamingContentLoader(PrestreamingContentManager content)
		{
			Content = content;
		}

		/// <summary>
		/// Unloads and disposes the shared content manager, so any content loaded through it goes
		/// away with this loader.
		/// </summary>
		public void Dispose()
		{
			if (Content != null)
			{
				Content.Unload();
				Content.Dispose();
			}
		}

		// Does this platform require pre-streaming, and if so what types?
		public virtual bool DoesPrestreaming(EContentType type)
		{
			// Don't support preloading of these types
			if (type == EContentType.Archive ||
				type == EContentType.GameAsset ||
				type == EContentType.Font ||
				type == EContentType.Effect)
				return false;

			return (Content != null && Content.DoesPrestreaming());
		}

		// Instructs the platform to cache the specified file to its most local storage for faster running game performance.
		public virtual EPrestreamResult Prestream(string filepath, EContentType type)
		{
			// The editor skips prestreaming. Content must not be null here, because nothing checks
			// it before the call.
			if (EngineGlobalSettings.bEditor)
				return EPrestreamResult.NoPrestream;

			return Content.Prestream(filepath);
		}

		#region IContentLoader members
		public abstract Effect LoadEffect(GraphicsDevice device, string sourceFilename);

		public abstract Texture2D LoadTexture(GraphicsDevice device, string filename);

		public abstract SoundEffect LoadSound(String filename);

		public abstract Model LoadModel(String filename);

		public abstract Song LoadSong(String filename);

		public abstract BitmapFont LoadFont(GraphicsDevice device, string filename);

		public abstract bool UsesRelativePathing();
		#endregion IContentLoader members
	}
}
