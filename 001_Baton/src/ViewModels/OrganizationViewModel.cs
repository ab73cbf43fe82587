/*
 * Presents organization people and a department tree for display, reading users and profile data
 * from the shared Baton.Loading.Org object. RefreshDepartments turns the tree into a flat, ordered
 * list, walking it depth-first and descending only into expanded nodes.
 */
using Baton.Model.Bundles;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Baton.ViewModels
{
    public class OrganizationViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        public ObservableCollection<UserModel> Users => Baton.Loading.Org.Users;
        public UserModel MyProfile => Baton.Loading.Org.MyProfile;
        /// <summary>
        /// These properties only forward, so this class raises no change notice for them except
        /// through NotifyProfileImageChanged.
        /// </summary>
        public Microsoft.Maui.Controls.ImageSource MyProfileImage => Baton.Loading.Org.MyProfileImage;

        public ObservableCollection<TreeModel> Departments { get; } = new ObservableCollection<TreeModel>();

        public void RefreshDepartments(TreeModel root)
        {
            Departments.Clear();
            // The root node itself is never listed; its sub-departments become level 0.
            if (root?.SubDepts != null)
            {
                foreach (var item in FlattenDepartments(root.SubDepts, 0))
                {
                    Departments.Add(item);
                }
            }
        }

        public void NotifyProfileImageChanged()
        {
            OnPropertyChanged(nameof(MyProfileImage));
        }

        private List<TreeModel> FlattenDepartments(IEnumerable<TreeModel> nodes, int level, string parentName = null)
        {
            var flattened = new List<TreeModel>();
            foreach (var node in nodes)
            {
                // Writes onto the shared nodes themselves: expanded A holding B gives A level 0
                // with no parent, and B level 1 with parent name A.
                node.Level = level;
                node.ParentDisplayName = parentName;
                flattened.Add(node);
                // A collapsed node's descendants are left out of the list, at any depth.
                if (node.IsExpanded && node.SubDepts != null && node.SubDepts.Any())
                {
                    flattened.AddRange(FlattenDepartments(node.SubDepts, level + 1, node.Name));
                }
            }
            return flattened;
        }
    }
}
