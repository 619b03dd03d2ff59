/*
 * Declares Save and Load operations keyed by a case id. Both methods have empty bodies, so calling
 * either has no effect.
 */
using System;
using System.Security.Permissions;
using System.Windows;
using System.Windows.Media.Media3D;
using DalreMex.Extensions;
using DalreMex.Modeling;
using GarroLix;
using GarroLix.ORM;
using GarroLix.ServiceAgents;
using DynamicProperty;
using HelixToolkit.Wpf;

namespace DalreMex.Modifications
{
    internal class CaseIO
    {
        public void Save(int caseId, SmartProperty propertied)
        {
        }

        public void Load(int caseId, Guid guid)
        {
        }
    }
}
