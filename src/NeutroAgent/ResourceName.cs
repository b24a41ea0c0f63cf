/*
 * Lists nineteen resource names, which ToString returns exactly as written.
 */
namespace MilaLia.Neutro.Agent
{
	enum ResourceName {
		agent_ver, arch, ncpus, cpu_bit, cpu_load, ncores, mem_total, mem_avail, swp_total, swp_avail, gpu, os, apps, tags,
		logged_users, tasks, is_vm, hypervisor, sessions
	}
}
