/*
 * Ties a MoveConfig to a folder path and a Package, with a Paused flag.
 */
namespace LorriNo.Move.Client.Models
{
    public class MoveTask
    {
        public int Id { get; set; }
        public MoveConfig MoveConfig { get; set; }
        public string FolderPath { get; set; }
        public Package Package { get; set; }
        public bool Paused { get; set; }
    }
}
