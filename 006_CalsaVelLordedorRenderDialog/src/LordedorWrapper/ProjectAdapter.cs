/*
 * IProject over the host's project: its folder is the one of its file, its length is given in
 * milliseconds.
 */
using System.IO;

namespace CalsaVel.Lordedor.RenderDialog.LordedorWrapper
{
    /// <summary>
    /// Wraps the host project without copying it: every member reads or writes the host project
    /// when used, so values follow later changes made in the host.
    /// </summary>
    public class ProjectAdapter : IProject
    {
        private readonly Project _project;

        public ProjectAdapter(Project project)
        {
            _project = project;
        }

        /// <summary>
        /// A null or empty file path gives null; otherwise the file's folder, e.g.
        /// C:\Projects\a.proj gives C:\Projects.
        /// </summary>
        public string Location => string.IsNullOrEmpty(_project.FilePath) ? null : Path.GetDirectoryName(_project.FilePath);

        public string RenderPath
        {
            get { return _project.RenderPath; }
            set { _project.RenderPath = value; }
        }

        public string Name => _project.Name;

        public double Length => _project.Length.ToMilliseconds();

        public ProjectVideoProperties Video => _project.Video;

        public ProjectAudioProperties Audio => _project.Audio;

        public RenderArgs CreateRenderArgsFrom()
        {
            return _project.CreateRenderArgsFrom();
        }

        public void SwapProxyFiles()
        {
            _project.SwapProxyFiles();
        }
    }
}
