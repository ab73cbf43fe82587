/*
 * Carries one board post: sequence, title, contents, registration date, read count, and the
 * writer's name and department.
 */
using System;

namespace Baton.Model.DTOs;

public class BoardDetailDto
{
    public int BoardSeq { get; set; }
    public string Title { get; set; }
    public string Contents { get; set; }
    public DateTime RegDate { get; set; }
    public int ReadCnt { get; set; }
    public string UserName { get; set; }
    public string DeptName { get; set; }
}
