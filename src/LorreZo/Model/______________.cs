/*
 * Looks up an employee by number or by id through database calls. An Employee comes back only when
 * the record exists, its id is positive, and its roles_mask has the bit for the requested role.
 * Otherwise null is returned.
 */
using System;
using System.Collections.Generic;

namespace LorreZo.Model
{
    class Employee
    {
        public Int32 Id;
        public string NO;
        public string ShortName;
    }

    static class EmployeeModel
    {
        public static Employee GetEmployee(string employeeNO, EmployeeRole role)
        {
            IDictionary<string, object> info = (IDictionary<string, object>)DB.Call(
                "setting.Employee.getByNo", new object[] { employeeNO });

            if (info == null)
            {
                return null;
            }
            return GetEmployee(info, role);
        }

        public static Employee GetEmployee(int employeeId, EmployeeRole role)
        {
            IDictionary<string, object> info = (IDictionary<string, object>)DB.Call(
                "setting.Employee.getDetail", new object[] { employeeId });

            if (info == null)
            {
                return null;
            }
            return GetEmployee(info, role);
        }

        private static Employee GetEmployee(IDictionary<string, object> info, EmployeeRole role)
        {
            Int32 id = (Int32)info["employee_id"];
            if (id <= 0)
            {
                return null;
            }

            Int32 roles = (Int32)info["roles_mask"];
            // The role value selects one bit: role 3 gives mask 8, so roles_mask 10 (binary 1010)
            // passes and roles_mask 5 (binary 0101) returns null.
            Int32 roleMask = 1 << (Int32)role;

            if ((roles & roleMask) == 0)
            {
                return null;
            }

            Employee employee = new Employee
            {
                Id = id,
                NO = (string)info["employee_no"],
                ShortName = (string)info["shortname"],
            };
            return employee;
        }
    }
}
