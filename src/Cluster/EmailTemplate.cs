using System.IO;
using System.Linq;
using System.Reflection;

namespace PELDEBEX.Library.CommonLibrary
{
    public class EmailTemplate
    {
        /// <summary>
        /// The text of a file embedded in the assembly, named by its path in the project with either
        /// kind of slash, such as "Template\ProjectNotice.htm".
        /// </summary>
        public static string loadTemplate(Assembly assembly, string path)
        {
            string suffix = "." + path.Replace('\\', '.').Replace('/', '.');
            string name = assembly.GetManifestResourceNames().First(n => n.EndsWith(suffix));
            using (var reader = new StreamReader(assembly.GetManifestResourceStream(name)))
                return reader.ReadToEnd();
        }
    }
}
