/*
 * Checks at runtime that a hardware licence key with feature 1 for product 3 is attached, and ends
 * the program if it is not.
 */
using Aladdin.HASP;
using System.Windows;

namespace dcmview.Classes
{
    internal class Encryption
    {
        /// <summary>
        /// The login followed by an immediate logout only tests whether the key is present; nothing
        /// is read from it.
        /// </summary>
        public void jiami()
        {
            // 特征值1
            HaspFeature feature = HaspFeature.FromFeature(1);
            // scope
            string scope = @"<haspscope>   <product id=""3""/></haspscope>";

            // 定义 vendor code 常量，加密时生成
            string vendor_code = "YOUR_VENDOR_CODE";
            using (var hasp = new Hasp(feature)) {
                // 登陆
                HaspStatus status = hasp.Login(vendor_code, scope);
                // 测试登录成功与否，登陆失败就提示并退出
                if (status != HaspStatus.StatusOk) {
                    // 登陆失败
                    System.Windows.MessageBox.Show("找不到对应的加密狗");
                    // Ends the whole process with code 0 once the message box is closed, so jiami
                    // never returns on failure.
                    System.Environment.Exit(0);
                }
                // 退出加密狗
                hasp.Logout();
            }
        }
    }
}
