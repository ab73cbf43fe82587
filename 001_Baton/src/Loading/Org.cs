/*
 * Loads the organization tree and the full user list from the server, picks the signed-in user's
 * entry out of that list, and then fetches and caches that user's profile photo. All results live
 * in static properties, so the instance entry point and the static one fill the same shared state,
 * and other code reads it directly. The steps must run in order, because the profile match
 * searches AllUsers. The photo is kept as a cache file named by content hash, as raw bytes, and as
 * an ImageSource built from one of them, which EnsureProfileImageAlive can rebuild.
 */
using Baton.Model.Bundles;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.IO;

namespace Baton.Loading
{
    public class Org
    {
        /// <summary>
        /// LoadUsersAsync replaces this whole list only on a success status with a non-null result.
        /// Otherwise the previous list stays.
        /// </summary>
        public static List<UserModel> AllUsers { get; set; } = new List<UserModel>();
        public static ObservableCollection<UserModel> Users { get; set; } = new ObservableCollection<UserModel>();

        public static TreeModel OrgTreeRoot { get; set; }

        public static UserModel MyProfile { get; set; }

        public static ImageSource MyProfileImage { get; set; }

        private readonly HttpClient _httpClient;
        /// <summary>
        /// _myProfileImageBytes backs the stream fallback and _myProfileImageFilePath names the
        /// cache file. _myProfileLoginId records which login both of them belong to.
        /// </summary>
        private static byte[] _myProfileImageBytes;
        private static string _myProfileImageFilePath;
        private static string _myProfileLoginId;

        public Org(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        /// <summary>
        /// Returns false only when a step throws, such as a network failure or malformed JSON. A
        /// non-success HTTP status in a loader just leaves that data as it was, and the method
        /// still returns true.
        /// </summary>
        public async Task<bool> InitDataAsync()
        {
            try
            {
                await LoadOrgAsync(_httpClient);
                await LoadUsersAsync(_httpClient);
                ResolveMyProfile();
                await LoadOrDownloadProfileImageAsync(_httpClient);
                return true;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("[Org Init Error] " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Org 인스턴스 없이 전달받은 HttpClient로 데이터 로딩.
        /// </summary>
        public static async Task InitStaticDataAsync(HttpClient httpClient)
        {
            // Runs the same steps in the same order as InitDataAsync, but errors are only logged,
            // so the caller gets no success signal.
            try
            {
                await LoadOrgAsync(httpClient);
                await LoadUsersAsync(httpClient);
                ResolveMyProfile();
                await LoadOrDownloadProfileImageAsync(httpClient);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("[AppShell Static Init Error] " + ex.Message);
            }
        }

        private static async Task LoadOrgAsync(HttpClient http)
        {
            // The URI is relative, so the HttpClient must have a BaseAddress set.
            using var response = await http.GetAsync("Baton/DeployOrgTree");
            if (!response.IsSuccessStatusCode) return;

            var json = await response.Content.ReadAsStringAsync();
            var tree = JsonSerializer.Deserialize<TreeModel>(json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (tree != null)
            {
                // Every node is collapsed and set to level 0 before the tree is assigned, so
                // OrgTreeRoot never holds the server's values for these two fields.
                ResetTreeStatic(tree);
                OrgTreeRoot = tree;
            }
        }

        private static async Task LoadUsersAsync(HttpClient http)
        {
            using var response = await http.GetAsync("Baton/AllDeployUsers");
            if (!response.IsSuccessStatusCode) return;

            var json  = await response.Content.ReadAsStringAsync();
            var users = JsonSerializer.Deserialize<List<UserModel>>(json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (users != null) AllUsers = users;
        }

        private static void ResolveMyProfile()
        {
            var loginId = Preferences.Get("LogonId", null);
            if (!string.IsNullOrEmpty(loginId) && AllUsers.Count > 0)
            {
                // For login id "kim", upper is "KIM", so a UserId such as "KIM_01" matches, while
                // "KIMB_01" does not.
                var upper = loginId.ToUpperInvariant();
                // The first user whose UserId is the upper-cased login id followed by '_' wins.
                // MyProfile is null when nothing matches.
                MyProfile = AllUsers.FirstOrDefault(u =>
                    u.UserId != null && u.UserId.StartsWith(upper + "_"));
            }
            else
            {
                // MyProfile is also cleared when the user list is empty, for example after a
                // failed user download on the first load.
                MyProfile = null;
            }
        }

        private static async Task LoadOrDownloadProfileImageAsync(HttpClient http)
        {
            var loginId = Preferences.Get("LogonId", null);
            if (string.IsNullOrEmpty(loginId)) return;

            // After a logout, another login's photo is not kept.
            if (_myProfileLoginId != loginId)
            {
                // On the first call, or after the login changes, all three cached pieces are
                // dropped and the new id is recorded. The cache check below then misses, and a
                // fresh download follows.
                MyProfileImage = null;
                _myProfileImageBytes = null;
                _myProfileImageFilePath = null;
                _myProfileLoginId = loginId;
            }

            // === 캐시 체크 ===
            // 이미 Image + 파일이 살아있으면 재다운로드 / 재생성 안 함.
            if (MyProfileImage != null && File.Exists(_myProfileImageFilePath))
                return;
       
            var upper = loginId.ToUpperInvariant();
            var userId = upper + "_FAKE"; // SP_BatonUserImage 규칙: LOGONID_SUFFIX
            var url = $"Baton/UserImage?userId={userId}";

            byte[] imageBytes;
            try
            {
                // Any exception here, including one from a non-success status, ends the method and
                // leaves the earlier image state untouched.
                imageBytes = await http.GetByteArrayAsync(url);
            }
            catch (Exception)
            {
                return; // 서버 없음/네트워크 오류
            }

            // Responses shorter than 100 bytes are not used as an image and also leave the state
            // untouched.
            if (imageBytes == null || imageBytes.Length < 100)
                return;
            // 1) byte[] 먼저 보관 (MemoryStream 폴백을 위해)
            _myProfileImageBytes = imageBytes;
            
            try
            {
                // The file is named by the MD5 of its content as 32 lowercase hex characters, so
                // the same photo always maps to the same path. An unchanged photo is not
                // rewritten, and a changed one gets a new file.
                string md5String = Convert.ToHexString(MD5.HashData(imageBytes)).ToLowerInvariant();
                string fileName = $"my_profile_{md5String}.jpg";
                string targetPath = Path.Combine(FileSystem.CacheDirectory, fileName);

                // 해시가 같다면 파일 쓰기(WriteAllBytes) 과정을 건너뜁니다!
                if (!File.Exists(targetPath))
                {
                    File.WriteAllBytes(targetPath, imageBytes);
                }

                // The path and the image are set only once the file exists. If any file step
                // throws, the path keeps its earlier value, and the image falls back to a stream
                // over the stored bytes. With no path, File.Exists is false, so the cache check
                // misses and the next load downloads again.
                _myProfileImageFilePath = targetPath;
                MyProfileImage = ImageSource.FromFile(targetPath);
            }
            catch (Exception)
            {
                // 2) 폴백: 메모리 스트림 ImageSource
                MyProfileImage = new StreamImageSource
                {
                    Stream = token => Task.FromResult<Stream>(
                        new MemoryStream(_myProfileImageBytes))
                };
            }
        }

        /// <summary>
        /// 메모리 회수(OOM) 등으로 사라진 ImageSource를 다시 살림.
        /// - 1순위: 캐시 파일 경로로 재생성
        /// - 2순위: byte[]로 MemoryStream 폴백
        /// 복구되면 true, 복구 불가면 false 반환.
        /// </summary>
        public static bool EnsureProfileImageAlive()
        {
            // 이미 살아 있으면 그대로 사용
            if (MyProfileImage != null)
            {
                // A stream fallback counts as alive only while its bytes exist, because its
                // delegate reads the static field each time it opens a stream.
                if (MyProfileImage is StreamImageSource)
                {
                    // MemoryStream 폴백의 byte[]가 살아 있는지 확인
                    if (_myProfileImageBytes == null || _myProfileImageBytes.Length == 0)
                        return false;
                }
                return true;
            }

            // 1순위: 캐시 파일 경로로 재생성
            if (!string.IsNullOrEmpty(_myProfileImageFilePath) &&
                File.Exists(_myProfileImageFilePath))
            {
                // This branch is reached only when MyProfileImage is null. The cache file takes
                // priority over the stored bytes.
                MyProfileImage = ImageSource.FromFile(_myProfileImageFilePath);
                return true;
            }

            // 2순위: 보관된 byte[]로 MemoryStream 폴백
            if (_myProfileImageBytes != null && _myProfileImageBytes.Length > 0)
            {
                // Each stream request gets a new MemoryStream over the same array, so the source
                // can be opened more than once.
                MyProfileImage = new StreamImageSource
                {
                    Stream = token => Task.FromResult<Stream>(
                        new MemoryStream(_myProfileImageBytes))
                };
                return true;
            }

            // Neither a file nor bytes remain, for example when no photo was ever downloaded. Only
            // another load call can restore the image.
            return false;
        }

        private void ResetTree(TreeModel node)
        {
            node.IsExpanded = false;
            node.Level = 0;
            if (node.SubDepts != null)
                foreach (var child in node.SubDepts)
                    ResetTree(child);
        }

        private static void ResetTreeStatic(TreeModel node)
        {
            // Walks the whole subtree depth-first and stops at a node whose SubDepts is null.
            // Every node gets level 0, whatever its depth.
            node.IsExpanded = false;
            node.Level = 0;
            if (node.SubDepts != null)
                foreach (var child in node.SubDepts)
                    ResetTreeStatic(child);
        }
    }
}
