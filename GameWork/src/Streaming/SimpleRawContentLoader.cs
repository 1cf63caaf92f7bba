/*
 * Content loader that reads textures and sounds straight from data files as raw streams, and
 * throws NotImplementedException for effects, models, songs and fonts. Each load opens the file
 * through FileHelpers. If opening throws, it prints the error to the console and returns null.
 * Otherwise it decodes the stream with the XNA FromStream call and disposes the stream whether or
 * not decoding succeeds. Decoding errors are not caught, so they reach the caller.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Media;
using GameWork;
using GameWork.Graphics;

namespace GameWork.Streaming
{
    public class SimpleRawContentLoader : PrestreamingContentLoader
    {
        public SimpleRawContentLoader()
            : base(null)
        { }
        public override Effect LoadEffect(GraphicsDevice device, string sourceFilename)
        {
            throw new NotImplementedException("SimpleRawContentLoader cannot load Effects");
        }
        public override Texture2D LoadTexture(GraphicsDevice device, string filename)
        {
            System.IO.Stream imageStream = null;
            try
            {
                imageStream = FileHelpers.OpenDataFile(filename, false);
            }
            catch (Exception e)
            {
                if (null != imageStream)
                {
                    imageStream.Dispose();
                }
                Console.WriteLine("Error loading texture '" + filename + "'.\n\t" + e.ToString());
            }
            // Reached with a null stream when opening threw, so the caller gets null instead of an
            // exception.
            if (null == imageStream)
            {
                return null;
            }

            Texture2D result = null;
            try
            {
                result = Texture2D.FromStream(device, imageStream);
            }
            finally
            {
                imageStream.Dispose();
            }
            return result;
        }
        public override SoundEffect LoadSound(string filename)
        {
            if (!System.IO.Path.HasExtension(filename))
            {
                // A name without an extension gets .wav appended, so "hit" becomes "hit.wav" while
                // "hit.ogg" is left unchanged.
                filename += ".wav";
            }
            System.IO.Stream soundStream = null;
            try
            {
                soundStream = FileHelpers.OpenDataFile(filename, false);
            }
            catch (Exception e)
            {
                if (null != soundStream)
                {
                    soundStream.Dispose();
                }
                Console.WriteLine("Error loading texture '" + filename + "'.\n\t" + e.ToString());
            }
            // Same as textures: a failed open yields null.
            if (null == soundStream)
            {
                return null;
            }

            SoundEffect result = null;
            try
            {
                result = SoundEffect.FromStream(soundStream);
            }
            finally
            {
                // The stream is disposed after FromStream returns or throws.
                soundStream.Dispose();
            }
            return result;
        }
        public override Microsoft.Xna.Framework.Graphics.Model LoadModel(string filename)
        {
            throw new NotImplementedException("SimpleRawContentLoader cannot load Models");
        }
        public override Microsoft.Xna.Framework.Media.Song LoadSong(string filename)
        {
            throw new NotImplementedException("SimpleRawContentLoader cannot load Songs");
        }
        public override BitmapFont LoadFont(GraphicsDevice device, string filename)
        {
            throw new NotImplementedException("SimpleRawContentLoader cannot load Fonts");
        }
        public override bool UsesRelativePathing()
        {
            return false;
        }
    }
}
