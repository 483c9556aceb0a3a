/*
 * Named camera view for a company that points to a file source, with who last modified it and an
 * optional time.
 */
using DraraRa.Service.Model.DraraRa;
using System;

namespace DraraRa.Service.Model.Render
{
    public class RenderCameraView
    {
        public string CompanyId { get; set; }
        public string Name { get; set; }
        public string FileSource { get; set; }
        public UserInfo ModifiedBy { get; set; }
        public DateTime? ModifiedAt { get; set; }
    }
}
