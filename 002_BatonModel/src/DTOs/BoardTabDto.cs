/*
 * Pairs a board sequence number with its name.
 */
namespace Baton.Model.DTOs;

public class BoardTabDto
{
    public int BoardSeq { get; set; }
    public string BoardName { get; set; }
}
