/*
 * Holds account fields such as LogonId, MaxDevices and Activate beside UserName, DepartmentName
 * and WorkState strings in one flat object, and carries no password hash.
 */
using System;

namespace Baton.Model.ViewModels
{
    public class AccountUserViewModel
    {
        public int Index { get; set; }
        public string? LogonId { get; set; }
        public bool FirstChangePassword { get; set; }
        public string? DeviceInfo { get; set; }
        public int MaxDevices { get; set; }
        public bool Activate { get; set; }
        public DateTime CreatedAt { get; set; }
        public string? UserName { get; set; }
        public string? DepartmentName { get; set; }
        public string? WorkState { get; set; }
        public string? Description { get; set; }
    }
}
