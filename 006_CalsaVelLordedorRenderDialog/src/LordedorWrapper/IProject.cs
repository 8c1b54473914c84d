/*
 * The open project as the render dialog sees it: where it lives, where it was rendered to last,
 * its length in milliseconds and its video and audio settings.
 */
namespace CalsaVel.Lordedor.RenderDialog.LordedorWrapper
{
    public interface IProject
    {
        /// <summary>
        /// The project's folder; null for a project that was never saved.
        /// </summary>
        string Location { get; }

        string RenderPath { get; set; }

        string Name { get; }

        double Length { get; }

        ProjectVideoProperties Video { get; }

        ProjectAudioProperties Audio { get; }

        RenderArgs CreateRenderArgsFrom();

        void SwapProxyFiles();
    }
}
