/*
 * Builds a fixed-layout window with a platform list, a MonoGame check box that starts checked, a
 * build button and a read-only output box. Each click of the button asks for one or more files and
 * feeds them, with the chosen options, to a new ContentBuilder. It then runs Build and writes the
 * outcome, with the builder's message text, to the output box.
 */
using System;
using System.Windows.Forms;

namespace XNAContentCompiler
{
    /// <summary>
    /// The window Main opens when it is given no arguments: pick a platform, choose content files and
    /// build them with ContentBuilder.
    /// </summary>
    public class Form1 : Form
    {
        ComboBox platformBox = new ComboBox();
        CheckBox monoGameBox = new CheckBox();
        Button buildButton = new Button();
        TextBox outputBox = new TextBox();

        public Form1()
        {
            Text = "XNA Content Compiler";
            ClientSize = new System.Drawing.Size( 480, 320 );

            // Each entry shows its Name and yields its Value, so SelectedValue is the platform
            // string, such as DesktopGL for the first entry, which a DropDownList bound this way
            // selects by default.
            ComboItemCollection platforms = new ComboItemCollection();
            platforms.Add( new ComboItem( "Desktop (OpenGL)", "DesktopGL" ) );
            platforms.Add( new ComboItem( "Windows (DirectX)", "Windows" ) );
            platformBox.DropDownStyle = ComboBoxStyle.DropDownList;
            platformBox.DisplayMember = "Name";
            platformBox.ValueMember = "Value";
            platformBox.DataSource = platforms;
            platformBox.SetBounds( 10, 10, 200, 24 );

            monoGameBox.Text = "MonoGame";
            monoGameBox.Checked = true;
            monoGameBox.SetBounds( 220, 10, 100, 24 );

            buildButton.Text = "Build files...";
            buildButton.SetBounds( 330, 10, 140, 24 );
            buildButton.Click += BuildButton_Click;

            outputBox.Multiline = true;
            outputBox.ReadOnly = true;
            outputBox.ScrollBars = ScrollBars.Vertical;
            outputBox.SetBounds( 10, 44, 460, 266 );

            Controls.Add( platformBox );
            Controls.Add( monoGameBox );
            Controls.Add( buildButton );
            Controls.Add( outputBox );
        }

        void BuildButton_Click( object sender, EventArgs e )
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Multiselect = true;
            // Cancelling the file dialog builds nothing and leaves the output box as it was.
            if ( dialog.ShowDialog( this ) != DialogResult.OK )
                return;

            ContentBuilder.BuildOptions options = new ContentBuilder.BuildOptions();
            options.bMonoGame = monoGameBox.Checked;
            options.Platform = (string)platformBox.SelectedValue;
            ContentBuilder builder = new ContentBuilder( options );
            // A fresh builder is made on every click, so no files carry over from an earlier
            // build.
            foreach ( string file in dialog.FileNames )
                builder.Add( file );

            string buildError;
            // On success the count comes from itemsToCompile; buildError is written in both
            // branches and carries whatever text Build left in it.
            if ( builder.Build( out buildError ) )
                outputBox.Text = "Built " + builder.itemsToCompile.Count + " file(s) into " + builder.OutputDirectory + Environment.NewLine + buildError;
            else
                outputBox.Text = "Error building content" + Environment.NewLine + buildError;
        }
    }
}
