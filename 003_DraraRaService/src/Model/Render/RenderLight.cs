/*
 * Named light with decimal exposure and rotation angle, plus who last modified it and an optional
 * timestamp.
 */
using DraraRa.Service.Model.DraraRa;
using System;

namespace DraraRa.Service.Model.Render
{
    public class RenderLight
    {
        public string Name { get; set; }
        public decimal Exposure { get; set; }
        public decimal RotationAngle { get; set; }
        public UserInfo ModifiedBy { get; set; }
        public DateTime? ModifiedAt { get; set; }
    }
}
