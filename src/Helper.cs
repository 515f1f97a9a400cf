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
