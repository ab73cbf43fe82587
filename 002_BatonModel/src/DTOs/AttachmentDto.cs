/*
 * Carries one string, VName, for an attachment.
 */
namespace Baton.Model.DTOs;

public class AttachmentDto
{
    public string VName { get; set; }
}
