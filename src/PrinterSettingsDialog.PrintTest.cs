using System;
using System.Threading.Tasks;

namespace Elreza.ShopPC {
    sealed partial class PrinterSettingsDialog {
        /// <summary>
        /// Prints a test receipt on the highlighted profile. The buttons stay disabled and the
        /// dialog stays open until it has finished.
        /// </summary>
        async Task PrintTest() {
            var item = Highlighted();
            if (item == null) return;
            testing = true;
            UpdateButtons();
            string result;
            try {
                await testPrinter(item);
                result = "테스트 출력을 보냈습니다.";
            } catch (Exception error) { result = error.Message; }
            testing = false;
            UpdateButtons();
            feedback.Text = result;
        }
    }
}
