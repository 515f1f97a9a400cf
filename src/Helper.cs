using System.IO;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewEngines;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Extensions.DependencyInjection;

namespace MBFHI
{
    public static class Helper
    {
        /// <summary>
        /// The summary step keys that SummaryController reads, with the names that its Step action knows.
        /// </summary>
        public static readonly IReadOnlyList<KeyValuePair<string, string>> StepNames = new List<KeyValuePair<string, string>>
        {
            new("1", "Step I"), new("2", "Step II"), new("3", "Step III"), new("4", "Step IV"), new("5", "Step V"),
            new("6", "Step VI"), new("7", "Step VII"), new("8", "Step VIII"), new("9", "Step IX"), new("10", "Step X"),
            new("code", "Code Compliance"), new("MF", "Mother-friendly Care"), new("hiv", "HIV and Infant Feeding")
        };

        /// <summary>
        /// Renders a partial view of the controller to HTML, with the controller's ViewData and ModelState.
        /// </summary>
        public static string RenderRazorViewToString(Controller controller, string viewName, object model)
        {
            controller.ViewData.Model = model;
            var engine = controller.HttpContext.RequestServices.GetRequiredService<ICompositeViewEngine>();
            var view = engine.FindView(controller.ControllerContext, viewName, false).View;

            using (var writer = new StringWriter())
            {
                var context = new ViewContext(controller.ControllerContext, view, controller.ViewData, controller.TempData, writer, new HtmlHelperOptions());
                view.RenderAsync(context).GetAwaiter().GetResult();
                return writer.ToString();
            }
        }
    }
}
