using System;
using System.IO;
using System.Xml.Serialization;

using BmFont;

using GameWork.Graphics;
using GameWork.Threading;

using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Media;

namespace GameWork.Streaming
{
	// Assumes all compiled content lives in the compiled content directory.
	public class CompiledContentLoader : PrestreamingContentLoader
	{
		private const bool bCompiledContentLoaderUsesRelativePathing = true;

		public CompiledContentLoader(PrestreamingContentManager manager) : base(manager)
		{}

		string CachedPrestreamFilepathSrc;
		string CachedPrestreamFilepathDst;
		EContentType CachedPrestreamType;

		public override bool DoesPrestreaming(EContentType type)
		{
			// A font is prestreamed through its texture atlas, so the texture rule applies.
			if (type == EContentType.Font)
				return base.DoesPrestreaming(EContentType.Texture);

			return base.DoesPrestreaming(type);
		}

		// Instructs the platform to cache the specified file to its most local storage for faster running game performance.
		public override EPrestreamResult Prestream(string filepath, EContentType type)
		{
			string finalPrestreamPath;
			// Remembers only the most recent path and type, which saves rebuilding the path when
			// the same file is requested repeatedly.
			if (type == CachedPrestreamType && filepath.Equals(CachedPrestreamFilepathSrc))
			{
				finalPrestreamPath = CachedPrestreamFilepathDst;
			}
			else
			{
				if (type == EContentType.Font)
				{
					string texturefile = FontToTexturePath(filepath, true);
					finalPrestreamPath = FileHelpers.RemoveExtension(texturefile) + ".xnb";
				}
				else
				{
					// Remove compiled content directory because xnb files are actually stored there
					finalPrestreamPath = FileHelpers.NormalizePathSeparators( filepath ).Replace("CompiledContent" + System.IO.Path.DirectorySeparatorChar, "" );
					finalPrestreamPath = FileHelpers.RemoveExtension(finalPrestreamPath) + ".xnb";
				}

				CachedPrestreamFilepathSrc = filepath;
				CachedPrestreamFilepathDst = finalPrestreamPath;
				CachedPrestreamType = type;
			}

			// Fonts are passed to the base loader as textures, so the base rule that excludes
			// fonts does not reject them.
			if (type == EContentType.Font)
			{
				type = EContentType.Texture;
			}
			
			return base.Prestream(finalPrestreamPath, type);
		}

		#region IContentLoader members
		public override Effect LoadEffect(GraphicsDevice device, string filename)
		{
			// Load an effect using the specified loader, no need to reconcatenate the full path because content manager
		    // adds the root path by default.
			filename = FileHelpers.RemoveExtension(filename);
			// The content manager expects asset names without an extension.
			return Content.Load<Effect>(filename);
		}

		public override Texture2D LoadTexture(GraphicsDevice device, string filename)
		{
			filename = FileHelpers.RemoveExtension(filename);
			Texture2D texture = Content.Load<Texture2D>(filename);
			return texture;
		}

		public override SoundEffect LoadSound(String filename)
		{
			// Strips the extension but keeps the directory, because Load takes asset names without
			// extensions.
			if (Path.GetExtension(filename).Length > 0)
				filename = Path.Combine(Path.GetDirectoryName(filename), Path.GetFileNameWithoutExtension(filename));
			return Content.Load<SoundEffect>(filename);
		}

		public override Model LoadModel(String filename)
		{
		    return Content.Load<Model>(filename);
		}

		public override Song LoadSong(String filename)
		{
			return Content.Load<Song>(filename);
		}

		public override BitmapFont LoadFont(GraphicsDevice device, string filename)
		{
			// The .fnt XML is read directly from disk under the game data path, not through the
			// content manager.
			if (!Path.IsPathRooted(filename))
			{
				filename = Path.Combine( FileHelpers.GetGameDataPath(), filename );
			}

			FontFile fontFile;
			// Load font file from xml file.  Xml File MUST Live in same folder structure as game data.
			string filenameWithExtension = filename;
			// ".fnt" is added only when there is no extension, so other extensions are used as
			// given.
			if (!Path.HasExtension(filenameWithExtension))
				filenameWithExtension += ".fnt";

			using (FileStream reader = File.OpenRead(filenameWithExtension))
			{
				XmlSerializer xmlSerializer = new XmlSerializer(typeof(FontFile));
				fontFile = (FontFile)xmlSerializer.Deserialize(reader);
			}

			// Load texture.png file from texture name referenced in font file.  Texture filename MUST Live 
			// in same folder structure as game data.
			string textureFilename = FontToTexturePath(filename, UsesRelativePathing());
			Texture2D textureAtlas = LoadTexture( device, textureFilename );
			// A missing atlas ends up as an exception, so a BitmapFont is never built without a
			// texture.
			if (textureAtlas == null)
			{
				throw new System.Exception("Could not load font bitmap for font " + filename);
			}
			return new BitmapFont( Path.GetFileNameWithoutExtension( filename ), fontFile, textureAtlas );
		}

		/// <summary>
		/// The atlas is named after the font with "_0.png". For example, "fonts/ui.fnt" maps to
		/// "fonts/ui_0.png".
		/// </summary>
		string FontToTexturePath(string filename, bool bRelativePathing)
		{
			string textureFilename = Path.Combine(Path.GetDirectoryName(filename), Path.GetFileNameWithoutExtension(filename) + "_0.png");

			// Make the texture path relative if it was rooted, or data will be loaded from the wrong mount!
			if (Path.IsPathRooted(filename))
			{
				// MakeRelativeUri gives a path with forward slashes, possibly URL-escaped, so
				// spaces can appear as "%20".
				Uri baseUri = new Uri(FileHelpers.GetGameDataPath());
				Uri textureUri = new Uri(textureFilename);

				textureUri = baseUri.MakeRelativeUri(textureUri);
				textureFilename = Uri.UnescapeDataString(textureUri.ToString());
			}

		    // Removes every "Data/" segment anywhere in the path, not only a leading one.
		    textureFilename = textureFilename.Replace( "Data/", "").Replace( "Data\\", "" );
		    textureFilename = bRelativePathing ? textureFilename : Path.Combine(FileHelpers.GetGameDataPath(), textureFilename);
		    textureFilename = FileHelpers.NormalizePathSeparators(textureFilename);
		    return textureFilename;
		}

		public override bool UsesRelativePathing()
		{
			return bCompiledContentLoaderUsesRelativePathing;
		}
		#endregion IContentLoader members
	}
}
