/*
 * Supplies the editor part returned by the web part's CreateEditorParts; it renders only a fixed
 * information block and version line.
 */
using System;

using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace DilbertWebpart
{
    public class MyEditor : EditorPart
    {
        protected override void RenderContents(HtmlTextWriter writer)
        {
            writer.Write("AE Dilbert Web Part<br>&copy; 2018 <a href='http://www.torvatec.example/sharepoint' title='Torvatec Engineering Sharepoint Homepage'>TORVATEC ENGINEERING AG</a>");
            writer.Write("<br><span style='color:gray'>Version 1.1.10</span>");
        }
        /// <summary>
        /// No fields are edited here, so syncing does nothing and ApplyChanges reports success
        /// without changing the web part.
        /// </summary>
        public override void SyncChanges()
        {
        }
        public override bool ApplyChanges()
        {
            return (true);
        }
    }
}
