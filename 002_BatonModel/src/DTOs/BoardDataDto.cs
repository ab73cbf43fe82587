/*
 * Holds a board entry's sequence number, title and registration date.
 */
using System;

namespace Baton.Model.DTOs;

public class BoardDataDto
{
    public int DOC_SEQ { get; set; }
    public string TITLE { get; set; }
    public DateTime REG_DATE { get; set; }  
}
